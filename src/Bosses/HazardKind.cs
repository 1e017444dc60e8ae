/*
 * Names the kinds of boss hazard, one value sent along with each hazard.
 */
namespace MuckAscendant.Bosses
{
    /// <summary>Sent over the network with each hazard.</summary>
    public enum HazardKind
    {
        /// <summary>
        /// Numbers are explicit so each kind keeps its sent value; renumbering changes what a
        /// received number means.
        /// </summary>
        Meteor = 0,
        FirePool = 1,
        Fireball = 2,
        FrostWave = 3,
        IceSpike = 4,
        Slash = 5,
        Dagger = 6,
        Slam = 7,
        Tremor = 8,
        Boulder = 9,
        VoidWave = 10,
        VoidZone = 11,
        VoidShot = 12,
        VoidStrike = 13,
    }
}
