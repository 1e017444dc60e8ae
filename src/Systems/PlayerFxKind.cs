namespace MuckAscendant.Systems
{
    /// <summary>Sent over the network with each relayed effect.</summary>
    public enum PlayerFxKind
    {
        Wave = 0,
        VoidBolt = 1,
        StormOrb = 2,
        Lightning = 3,
        RiftDash = 4,
        Aegis = 5,
        Phoenix = 6,
        Star = 7,
        Siphon = 8,
    }
}
