/*
 * Names the archetype kinds; EliteSpawner packs each value's integer into spawn codes, so order
 * matters.
 */
namespace MuckAscendant.Bosses
{
    public enum ArchetypeKind
    {
        BubbleQueen,
        Swarmer,
        Toxicist,
        Sunscorched,
        InfernoLord,
        StormCaller,
        EnderBob,
        VoidSovereign,
        FrostWarden,
        ShadowAssassin,
        AncientColossus,
        Voidling,
    }
}
