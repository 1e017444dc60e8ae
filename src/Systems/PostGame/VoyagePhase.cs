namespace MuckAscendant.Systems.PostGame
{
    /// <summary>Sent over the network. Ashore comes first, so the default is ashore.</summary>
    public enum VoyagePhase
    {
        Ashore = 0,
        AtSea = 1,
        Deciding = 2,
        Returning = 3,
    }
}
