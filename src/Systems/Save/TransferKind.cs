namespace MuckAscendant.Systems.Save
{
    /// <summary>Sent over the network and checked with Enum.IsDefined on arrival.</summary>
    public enum TransferKind
    {
        PlayerSnapshot = 0,
        WorldSync = 1,
        PlayerRestore = 2,
        MobHealth = 3,
    }
}
