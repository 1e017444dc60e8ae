/*
 * Names three projectile kinds; values follow declaration order from zero.
 */
namespace MuckAscendant.Systems
{
    public enum ProjectileKind
    {
        Wave,
        VoidBolt,
        StormOrb,
    }
}
