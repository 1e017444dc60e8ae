namespace MuckAscendant.Core
{
    /// <summary>
    /// Mod message ops. The numbers travel on the wire, so they never change; every value stays
    /// within 0..63 because ModNet keys its flood buckets as sender * 64 + op.
    /// </summary>
    public enum NetOp
    {
        Hello = 1,
        Banner = 2,
        ChestOffer = 3,
        ChestPick = 4,
        PlayerFx = 5,
        RequestCharm = 6,
        RequestSummon = 7,
        RequestEnderBob = 8,
        EnderBobState = 9,
        ShrineSpawn = 10,
        Hazard = 11,
        MobBlink = 12,
        OreSpawn = 13,
        SnapshotRequest = 14,
        SnapshotChunk = 15,
        RestoreChunk = 16,
        RestoreState = 17,
        PostGameChoice = 18,
        PostGameState = 19,
        RaidState = 20,
    }
}
