namespace MuckAscendant.Systems.PostGame
{
    /// <summary>Sent over the network.</summary>
    public enum VoyageChoice
    {
        SetSail = 0,
        Ascend = 1,
        ReturnToMuck = 2,
        SailHome = 3,
    }
}
