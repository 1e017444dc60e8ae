/*
 * Spawns and drives three kinds of ability projectile: an energy wave that follows the ground, a
 * void bolt that passes through mobs, and a storm orb that bursts into chain lightning. Launch
 * creates a bare GameObject, attaches the component and calls Configure, which picks speed,
 * lifetime and hit radius for the kind, adds child meshes and fixes the heading. Each FixedUpdate
 * then moves the object, emits trail sparks and checks for mobs in its radius, and Finish plays
 * the end effect and destroys it. Damage is dealt only when the own flag is set, and the two
 * meshes are built once and shared.
 */
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckAscendant.Systems
{
    public sealed class AbilityProjectile : MonoBehaviour
    {
        /// <summary>
        /// Distance travelled is speed times life unless something stops it first: the wave covers
        /// 34 × 0.95 = 32.3 units, the bolt 62 × 0.9 = 55.8 and the orb 38 × 1.3 = 49.4.
        /// </summary>
        private const float WaveSpeed = 34f, WaveLife = 0.95f, WaveRadius = 3.2f, WaveDamage = 260;
        private const float BoltSpeed = 62f, BoltLife = 0.9f, BoltRadius = 0.9f;
        private const float OrbSpeed = 38f, OrbLife = 1.3f, OrbRadius = 1.3f;
        private const float ChainRange = 15f, ChainDamage = 240;
        /// <summary>
        /// BoltPierce is the number of distinct mobs after which a bolt is removed; ChainTargets
        /// caps the lightning jumps started when an orb finishes.
        /// </summary>
        private const int BoltPierce = 3, ChainTargets = 6;

        /// <summary>
        /// Built by EnsureMeshes on the first Configure and assigned as sharedMesh to every
        /// projectile's child renderers, so they are not rebuilt per shot.
        /// </summary>
        private static Mesh waveMesh, ballMesh;
        private ProjectileKind kind;
        private Vector3 direction;
        private bool own;
        private float endTime;
        private float speed, radius;
        private float nextTrail;
        /// <summary>
        /// Mobs already handled by this projectile, so one that stays inside the radius for several
        /// steps is hit only once; Chain clears and reuses it for its own targets.
        /// </summary>
        private readonly List<HitableMob> struck = new List<HitableMob>(8);
        /// <summary>
        /// Scratch list filled by GameRefs.CollectMobs on each step and on each chain jump.
        /// </summary>
        private readonly List<HitableMob> touching = new List<HitableMob>(8);

        public static void Launch(ProjectileKind kind, Vector3 origin, Vector3 direction, bool own)
        {
            // The object initializer places the new GameObject at origin before the component is
            // added.
            GameObject go = new GameObject("Projectile " + kind) { transform = { position = origin } };
            AbilityProjectile p = go.AddComponent<AbilityProjectile>();
            p.kind = kind;
            p.own = own;
            // A near-zero direction falls back to world forward, so LookRotation and the movement
            // step get a unit vector.
            p.Configure(direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward);
        }

        private void Configure(Vector3 dir)
        {
            EnsureMeshes();
            float life;
            switch (kind)
            {
                case ProjectileKind.Wave:
                    speed = WaveSpeed; life = WaveLife; radius = WaveRadius;
                    // The wave only travels horizontally; renormalizing after flattening keeps its
                    // full speed, and a straight up or down aim, which flattens to almost nothing,
                    // becomes world forward.
                    dir.y = 0f;
                    dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
                    // Two layers of the wave mesh: a flat outer band and a glowing inner copy
                    // scaled to 0.72 across and tilted 12 degrees about the forward axis.
                    AddMesh(waveMesh, new Color(0.12f, 0.62f, 1f, 0.85f), Vector3.one, Quaternion.identity, false);
                    AddMesh(waveMesh, new Color(0.35f, 0.75f, 0.85f), new Vector3(0.72f, 1f, 0.72f), Quaternion.Euler(0f, 0f, 12f), true);
                    Vfx.AddGlow(transform, Vector3.zero, new Color(0.36f, 0.92f, 1f), 12f, 2.5f);
                    break;
                case ProjectileKind.VoidBolt:
                    speed = BoltSpeed; life = BoltLife; radius = BoltRadius;
                    // The unit ball is stretched to 2.2 along the forward axis so the bolt reads
                    // as a streak, with a thinner 0.36 by 1.4 glowing core inside.
                    AddMesh(ballMesh, new Color(0.48f, 0.08f, 0.95f, 0.9f), new Vector3(0.7f, 0.7f, 2.2f), Quaternion.identity, false);
                    AddMesh(ballMesh, new Color(1f, 0.75f, 1f), new Vector3(0.36f, 0.36f, 1.4f), Quaternion.identity, true);
                    break;
                default:
                    speed = OrbSpeed; life = OrbLife; radius = OrbRadius;
                    AddMesh(ballMesh, new Color(0.45f, 0.08f, 0.95f, 0.8f), Vector3.one * 1.7f, Quaternion.identity, false);
                    AddMesh(ballMesh, new Color(1f, 0.8f, 1f), Vector3.one * 0.8f, Quaternion.identity, true);
                    Vfx.AddGlow(transform, Vector3.zero, new Color(0.72f, 0.32f, 1f), 16f, 3f);
                    break;
            }
            direction = dir;
            // Orients the children along the flight path; Trail relies on transform.right being
            // sideways to the heading.
            transform.rotation = Quaternion.LookRotation(dir);
            // Lifetime is measured against Time.time and checked at the start of each FixedUpdate.
            endTime = Time.time + life;
        }

        /// <summary>
        /// Each call adds one child with its own MeshRenderer; glow selects Vfx.GlowMaterial,
        /// otherwise Vfx.FlatMaterial, and shadows are turned off for the part.
        /// </summary>
        private void AddMesh(Mesh mesh, Color color, Vector3 scale, Quaternion rotation, bool glow = true)
        {
            GameObject part = new GameObject("Visual");
            part.transform.SetParent(transform, false);
            part.transform.localScale = scale;
            part.transform.localRotation = rotation;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = part.AddComponent<MeshRenderer>();
            r.sharedMaterial = glow ? Vfx.GlowMaterial(color) : Vfx.FlatMaterial(color);
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        private void FixedUpdate()
        {
            // Expiry is checked before moving, so a projectile whose time is up ends where the
            // last step left it.
            if (Time.time >= endTime) { Finish(); return; }
            Vector3 from = transform.position;
            // Distance per physics step; at a 0.02 s fixed step the bolt moves 62 × 0.02 = 1.24
            // units.
            Vector3 step = direction * (speed * Time.fixedDeltaTime);

            // The wave ignores solids and follows terrain instead; bolt and orb cast ahead for
            // this step's length plus 0.2 so a fast shot cannot pass through a thin solid between
            // two steps.
            if (kind == ProjectileKind.Wave)
            {
                Vector3 wave = from + step;
                // A ray from 4 units above the next point, reaching 12 units down against the
                // ground mask, finds the surface under the wave.
                if (Physics.Raycast(wave + Vector3.up * 4f, Vector3.down, out RaycastHit ground, 12f, GameRefs.GroundMask, QueryTriggerInteraction.Ignore))
                {
                    // Height eases toward 1.3 units above the ground by at most 30 units a second,
                    // 0.6 per 0.02 s step, so slopes are climbed smoothly; with no ground found
                    // the height stays as it was.
                    wave.y = Mathf.MoveTowards(from.y, ground.point.y + 1.3f, 30f * Time.fixedDeltaTime);
                }
                transform.position = wave;
            }
            else if (Physics.Raycast(from, direction, out RaycastHit hit, step.magnitude + 0.2f, GameRefs.SolidMask, QueryTriggerInteraction.Ignore))
            {
                // The projectile is parked 0.3 units short of the surface so Finish plays its
                // impact or burst just in front of it.
                transform.position = hit.point - direction * 0.3f;
                Finish();
                return;
            }
            else
            {
                transform.position = from + step;
            }

            // Trail and mob checks run at the new position; a projectile that finished above has
            // already returned.
            Trail();
            TouchMobs();
        }

        private void Trail()
        {
            // Sparks are limited to one every 0.03 seconds, and none are made while Vfx.Near for
            // 80 units is false.
            if (Time.time < nextTrail) return;
            nextTrail = Time.time + 0.03f;
            if (!Vfx.Near(transform.position, 80f)) return;
            if (kind == ProjectileKind.Wave)
            {
                // Wave sparks are scattered up to 2.6 units to either side along the crest and
                // drift upward and outward.
                Vector3 side = transform.right * Random.Range(-2.6f, 2.6f);
                Vfx.Spark(transform.position + side, Vector3.up * 1.5f + side * 0.4f, new Color(0.45f, 0.95f, 1f), 0.45f, 0.5f);
                return;
            }
            // Bolt and orb sparks burst in random directions; the orb passes 0.8 where the bolt
            // passes 0.4.
            Vfx.Spark(transform.position, Random.insideUnitSphere * 1.5f, new Color(0.72f, 0.32f, 1f),
                kind == ProjectileKind.StormOrb ? 0.8f : 0.4f, 0.4f);
        }

        private void TouchMobs()
        {
            // Every mob inside the kind's radius is considered, but struck makes each mob count
            // once over the projectile's life.
            GameRefs.CollectMobs(transform.position, radius, touching);
            foreach (HitableMob mob in touching)
            {
                if (struck.Contains(mob)) continue;
                struck.Add(mob);
                Vector3 at = GameRefs.BodyCenter(mob);
                // An orb deals no direct damage: it snaps to the first new mob's body centre and
                // ends there, so Finish bursts and chains lightning from that point.
                if (kind == ProjectileKind.StormOrb)
                {
                    transform.position = at;
                    Finish();
                    return;
                }
                // Impact effects play for each touched mob whether owned or not; only the owning
                // copy deals damage, 260 base for the wave and the scepter's attack damage for the
                // bolt.
                PlayerFx.Impact(kind, at);
                if (own)
                {
                    Combat.Deal(mob, kind == ProjectileKind.Wave ? WaveDamage : AstralContent.Scepter.attackDamage);
                }
                // The bolt is removed after its third mob. Destroying it directly skips Finish, so
                // no second impact plays; disabling stops further steps before the destroy.
                if (kind == ProjectileKind.VoidBolt && struck.Count >= BoltPierce)
                {
                    enabled = false;
                    Destroy(gameObject);
                    return;
                }
            }
        }

        private void Finish()
        {
            // Disabling first stops further FixedUpdate calls before the deferred destroy takes
            // effect.
            enabled = false;
            // Only the orb explodes and chains, and chains only for the owning copy; the bolt
            // plays one impact where it stopped, and the wave just disappears.
            if (kind == ProjectileKind.StormOrb)
            {
                Vfx.Explosion(transform.position, new Color(0.72f, 0.32f, 1f), 4f);
                Sfx.Play(Sfx.Electric, transform.position, 1f, 0.8f, 70f);
                if (own) Chain(transform.position);
            }
            else if (kind == ProjectileKind.VoidBolt)
            {
                PlayerFx.Impact(kind, transform.position);
            }
            Destroy(gameObject);
        }

        private void Chain(Vector3 from)
        {
            // Clearing struck means a mob the orb touched can still be the first lightning target.
            struck.Clear();
            float damage = ChainDamage;
            // Each jump starts from the previous target's body centre and picks the nearest
            // unstruck mob within 15 units, so the chain stops early when none is left.
            for (int i = 0; i < ChainTargets; i++)
            {
                GameRefs.CollectMobs(from, ChainRange, touching);
                HitableMob next = null;
                float best = float.MaxValue;
                foreach (HitableMob candidate in touching)
                {
                    float d = (candidate.transform.position - from).sqrMagnitude;
                    // Candidates are ranked by squared distance from their transform position,
                    // while the next jump starts from the chosen mob's body centre.
                    if (struck.Contains(candidate) || d >= best) continue;
                    best = d;
                    next = candidate;
                }
                if (next == null) break;
                struck.Add(next);
                Vector3 at = GameRefs.BodyCenter(next);
                PlayerFx.Play(PlayerFxKind.Lightning, from, at);
                Combat.Deal(next, damage, HitEffect.Burn);
                // Each jump deals 12 percent less base damage than the last: 240, 211.2, 185.9 and
                // so on, about 127 at the sixth target.
                damage *= 0.88f;
                from = at;
            }
        }

        private static void EnsureMeshes()
        {
            // waveMesh serves as the flag for both meshes, since both are assigned in the same
            // call.
            if (waveMesh != null) return;
            MeshBuilder wave = new MeshBuilder();
            int white = wave.AddColor(Color.white, 0f);
            const int segments = 14;
            const float sweep = 72f;
            // The wave is 14 segments spanning -72 to +72 degrees; each adds a flat band from the
            // inner to the outer arc and an upright band on the outer edge, both thinning toward
            // the tips.
            for (int i = 0; i < segments; i++)
            {
                float a = Mathf.Lerp(-sweep, sweep, i / (float)segments);
                float b = Mathf.Lerp(-sweep, sweep, (i + 1) / (float)segments);
                Vector3 outerA = Arc(a, 3.1f), outerB = Arc(b, 3.1f);
                Vector3 innerA = Arc(a, 3.1f - Thickness(a)), innerB = Arc(b, 3.1f - Thickness(b));
                wave.Quad(innerA, outerA, outerB, innerB, white);
                Vector3 up = Vector3.up * (Thickness(a) * 0.45f), upB = Vector3.up * (Thickness(b) * 0.45f);
                wave.Quad(outerA - up, outerA + up, outerB + upB, outerB - upB, white);
            }
            waveMesh = wave.ToMesh("EnergyWave");

            MeshBuilder ball = new MeshBuilder();
            // A sphere of radius 0.5, one unit across, which Configure scales per kind.
            AstralModels.Sphere(ball, Vector3.zero, 0.5f, ball.AddColor(Color.white, 0f), 0);
            ballMesh = ball.ToMesh("EnergyBall");
        }

        private static Vector3 Arc(float degrees, float distance)
        {
            // Point on a circle of the given radius centred 2 units behind the projectile: Arc(0,
            // 3.1) is (0, 0, 1.1), so the wave's crest sits 1.1 units ahead of its position.
            return Quaternion.Euler(0f, degrees, 0f) * Vector3.forward * distance + Vector3.back * 2f;
        }

        private static float Thickness(float degrees)
        {
            // Band thickness across the sweep: 1.5 × cos(0) + 0.02 = 1.52 at the centre, falling
            // to 0.02 at ±72 degrees where the cosine reaches zero.
            return 1.5f * Mathf.Cos(degrees / 72f * Mathf.PI * 0.5f) + 0.02f;
        }
    }
}
