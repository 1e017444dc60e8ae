/*
 * Runs short-lived ground and projectile hazards: the public methods broadcast a hazard to every
 * client, and each client's network handler rebuilds it and adds it to one shared static list. The
 * Update method steps each entry once per frame by its shape (blast, pool, wave or shot) until it
 * detonates, expires or throws. Damage, slows and knockback are applied only to the local player,
 * who reports the hit through ClientSend. Init must run before any packets arrive so that the
 * handler and the session-reset hooks are registered. Both session events empty the list and
 * destroy any visuals left in it.
 */
using System;
using System.Collections.Generic;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Ground hazards announced by the host. Every client draws and runs its
    /// own copy and reports only the hits on its own player.
    /// </summary>
    public sealed class Hazards : MonoBehaviour
    {
        private enum Shape { Blast, Pool, Wave, Shot }

        private sealed class Style
        {
            public Shape Shape;
            public Color Color;
            /// <summary>
            /// Horizontal push away from the hit centre that Hurt adds to the player's velocity.
            /// </summary>
            public float Knock;
            /// <summary>
            /// Upward speed added alongside Knock; a style with neither Knock nor Lift above zero
            /// applies no push.
            /// </summary>
            public float Lift;
            /// <summary>
            /// A value of 1 means no slow: Hurt only slows the player when this is below 1.
            /// </summary>
            public float SlowFactor = 1f;
            public float SlowSeconds;
            /// <summary>
            /// Downward acceleration for shots. Any value above zero also gives a lobbed arc, a
            /// tumbling ball with no glow shell, and a dust trail instead of sparks.
            /// </summary>
            public float Gravity;
            /// <summary>
            /// Diameter of the ball visual, because the shared mesh is a sphere of radius 0.5.
            /// </summary>
            public float BallSize = 1f;
            /// <summary>
            /// Played when the hazard begins; when null the hazard starts silently.
            /// </summary>
            public string WarnSound;
            public string HitSound;
            /// <summary>
            /// Applied to both the warning sound and the hit sound.
            /// </summary>
            public float Pitch = 1f;
        }

        private sealed class Hazard
        {
            public HazardKind Kind;
            public Style Style;
            /// <summary>
            /// Ground centre for blasts, pools and waves; starting point for shots.
            /// </summary>
            public Vector3 A;
            /// <summary>
            /// Velocity for shots, which gravity changes each frame. For waves only x is used, as
            /// the ring's speed. Zero for blasts and pools.
            /// </summary>
            public Vector3 B;
            public float Radius;
            /// <summary>
            /// Means the warning delay for blasts, the lifetime for pools, the charge time for
            /// waves, and the maximum flight time for shots.
            /// </summary>
            public float Duration;
            /// <summary>
            /// Damage for a single hit; for pools it is dealt on every tick.
            /// </summary>
            public float Damage;
            public float Start;
            /// <summary>
            /// Pools use this as the time of the next damage tick; blasts use it to pace their rim
            /// sparks.
            /// </summary>
            public float NextTick;
            public float NextFx;
            /// <summary>
            /// Used only by waves, so each wave hits the local player at most once.
            /// </summary>
            public bool HitLocal;
            /// <summary>
            /// Set the first frame a wave is released, so its release effects play only once.
            /// </summary>
            public bool Released;
            public GameObject Visual;
        }

        private const float PoolTick = 0.5f;
        /// <summary>
        /// Incoming hazards are dropped once this many are active on this client.
        /// </summary>
        private const int MaxActive = 384;
        /// <summary>
        /// Half-width of the band around a wave's expanding radius in which a grounded player is
        /// hit.
        /// </summary>
        private const float WaveThickness = 1.3f;
        private const float MeteorHeight = 45f;

        private static readonly Color fire = new Color(1f, 0.42f, 0.05f);
        private static readonly Color frost = new Color(0.35f, 0.75f, 1f);
        private static readonly Color shadow = new Color(0.6f, 0.22f, 0.95f);
        private static readonly Color stone = new Color(1f, 0.5f, 0.32f);
        private static readonly Color rock = new Color(0.38f, 0.33f, 0.3f);
        private static readonly Color voidColor = new Color(0.78f, 0.25f, 1f);

        /// <summary>
        /// Kinds missing from this table are ignored by Begin. Lob reads the indexer directly, so
        /// for Lob a missing kind throws instead.
        /// </summary>
        private static readonly Dictionary<HazardKind, Style> styles = new Dictionary<HazardKind, Style>
        {
            { HazardKind.Meteor,    new Style { Shape = Shape.Blast, Color = fire, Knock = 9f, Lift = 5f,
                BallSize = 2.2f, HitSound = "Fireball_hit", Pitch = 0.85f } },
            { HazardKind.FirePool,  new Style { Shape = Shape.Pool, Color = fire,
                HitSound = "FireHit" } },
            { HazardKind.Fireball,  new Style { Shape = Shape.Shot, Color = fire, Knock = 5f, Lift = 2f,
                BallSize = 1.1f, WarnSound = "Fireball_Start", HitSound = "FireHit" } },

            { HazardKind.FrostWave, new Style { Shape = Shape.Wave, Color = frost,
                SlowFactor = 0.45f, SlowSeconds = 3.5f, WarnSound = "SpikeCharge",
                HitSound = "WaterHitFx", Pitch = 0.8f } },
            { HazardKind.IceSpike,  new Style { Shape = Shape.Blast, Color = frost, Lift = 8f,
                SlowFactor = 0.6f, SlowSeconds = 1.5f, HitSound = "SpikesStart", Pitch = 1.3f } },

            { HazardKind.Slash,     new Style { Shape = Shape.Blast, Color = shadow, Knock = 3f,
                HitSound = "Swing2", Pitch = 1.3f } },
            { HazardKind.Dagger,    new Style { Shape = Shape.Shot, Color = shadow, BallSize = 0.55f,
                WarnSound = "WindFlyby", HitSound = "Swing2", Pitch = 1.4f } },

            { HazardKind.Slam,      new Style { Shape = Shape.Blast, Color = stone, Knock = 26f, Lift = 13f,
                WarnSound = "SwordCharge", HitSound = "SwordHitGround", Pitch = 0.7f } },
            { HazardKind.Tremor,    new Style { Shape = Shape.Wave, Color = stone, Knock = 7f, Lift = 11f,
                HitSound = "RockImpactLoud", Pitch = 0.7f } },
            { HazardKind.Boulder,   new Style { Shape = Shape.Shot, Color = rock, Knock = 18f, Lift = 8f,
                Gravity = 22f, BallSize = 2.6f, WarnSound = "WindFlyby", HitSound = "RockImpactLoud",
                Pitch = 0.8f } },

            { HazardKind.VoidWave,  new Style { Shape = Shape.Wave, Color = voidColor, Knock = 8f, Lift = 6f,
                WarnSound = "ChargeLaser", HitSound = "ElectroHitFx", Pitch = 0.65f } },
            { HazardKind.VoidZone,  new Style { Shape = Shape.Pool, Color = voidColor,
                SlowFactor = 0.6f, SlowSeconds = 0.8f, HitSound = "ElectroHitFx", Pitch = 0.6f } },
            { HazardKind.VoidShot,  new Style { Shape = Shape.Shot, Color = voidColor, Knock = 4f,
                BallSize = 1.2f, WarnSound = "MagicLaunch", HitSound = "LaserHit" } },
            { HazardKind.VoidStrike,new Style { Shape = Shape.Blast, Color = voidColor, Knock = 16f, Lift = 8f,
                WarnSound = "ChargeLaser", HitSound = "ShrineDestruction", Pitch = 0.8f } }
        };

        /// <summary>
        /// Static and shared, so every hazard on this client lives in this list no matter which
        /// component steps it.
        /// </summary>
        private static readonly List<Hazard> active = new List<Hazard>(32);
        /// <summary>
        /// Built on the first CreateBall call and reused by every shell after that.
        /// </summary>
        private static Mesh ball;

        public static int ActiveCount => active.Count;

        public static void Init()
        {
            Session.Starting += Clear;
            Session.Ended += Clear;
            // Each field is read with its own range (radius up to 200, duration up to 60, motion
            // up to 1000), and all fields are read before the session check and the cap check.
            ModNet.OnClient(NetOp.Hazard, (sender, packet) =>
            {
                HazardKind kind = NetRead.Enum<HazardKind>(packet, "hazard");
                Vector3 a = NetRead.Position(packet, "position");
                Vector3 b = NetRead.Vector(packet, 1000f, "motion");
                float radius = NetRead.Float(packet, 0f, 200f, "radius");
                float duration = NetRead.Float(packet, 0f, 60f, "duration");
                float damage = NetRead.Float(packet, 0f, 1000000f, "damage");
                if (!Session.InGame || active.Count >= MaxActive)
                    return;
                Begin(kind, a, b, radius, duration, damage);
            });
        }

        private static void Send(HazardKind kind, Vector3 a, Vector3 b,
            float radius, float duration, float damage)
        {
            ModNet.Broadcast(NetOp.Hazard, p =>
            {
                p.Write((int)kind);
                p.Write(a);
                p.Write(b);
                p.Write(radius);
                p.Write(duration);
                p.Write(damage);
            });
        }

        /// <summary>
        /// Here duration is the delay before detonation, which happens at the ground point under
        /// centre.
        /// </summary>
        public static void Blast(HazardKind kind, Vector3 center, float radius, float delay, float damage)
        {
            Send(kind, GameRefs.OnGround(center), Vector3.zero, radius, delay, damage);
        }

        public static void Pool(HazardKind kind, Vector3 center, float radius, float seconds, float damagePerTick)
        {
            Send(kind, GameRefs.OnGround(center), Vector3.zero, radius, seconds, damagePerTick);
        }

        /// <summary>
        /// The speed is packed into the x of the motion vector because the packet carries no
        /// separate field for it.
        /// </summary>
        public static void Wave(HazardKind kind, Vector3 center, float radius, float charge, float speed, float damage)
        {
            Send(kind, GameRefs.OnGround(center), new Vector3(speed, 0, 0), radius, charge, damage);
        }

        public static void Shot(HazardKind kind, Vector3 origin, Vector3 velocity, float radius, float damage)
        {
            // A shot's duration is a fixed 4-second lifetime; it detonates earlier if it hits
            // something solid or the local player.
            Send(kind, origin, velocity, radius, 4f, damage);
        }

        public static void Lob(HazardKind kind, Vector3 origin, Vector3 target, float seconds, float radius, float damage)
        {
            // Gives a ballistic velocity that lands at target after the given seconds. For Boulder
            // (gravity 22) over 2 seconds, the arc adds 0.5·22·2 = 22 units/s upward, so vertical
            // travel is 22·2 − 11·4 = 0. Kinds with zero gravity just fly straight at constant
            // speed.
            Vector3 velocity = (target - origin) / seconds + Vector3.up * (0.5f * styles[kind].Gravity * seconds);
            Shot(kind, origin, velocity, radius, damage);
        }

        private static void Begin(HazardKind kind, Vector3 a, Vector3 b, float radius, float duration, float damage)
        {
            if (!styles.TryGetValue(kind, out Style style))
                return;
            var hazard = new Hazard
            {
                Kind = kind, Style = style, A = a, B = b, Radius = radius, Duration = duration,
                Damage = damage, Start = Time.time
            };
            if (style.WarnSound != null)
                Sfx.Play(style.WarnSound, a, 0.8f, style.Pitch, 90f);

            switch (style.Shape)
            {
                case Shape.Blast:
                    // Slash shows no warning circle, so it gives no telegraph before it strikes.
                    if (kind != HazardKind.Slash)
                    {
                        Vfx.Telegraph(a, style.Color, radius, duration);
                        if (kind == HazardKind.Meteor)
                            hazard.Visual = CreateBall(a + Vector3.up * MeteorHeight, style);
                    }
                    break;
                case Shape.Pool:
                    // The first damage tick can happen no sooner than 0.6 seconds after the pool
                    // appears.
                    hazard.NextTick = Time.time + 0.6f;
                    Vfx.Telegraph(a, style.Color, radius, duration);
                    break;
                case Shape.Wave:
                    // For example, a radius-10 wave marks a 3-unit circle and a radius-30 wave is
                    // capped at 5. Waves with almost no charge time get no marker at all.
                    if (duration > 0.05f)
                        Vfx.Telegraph(a, style.Color, Mathf.Min(5f, radius * 0.3f), duration);
                    break;
                case Shape.Shot:
                    hazard.Visual = CreateBall(a, style);
                    break;
            }
            active.Add(hazard);
        }

        private static GameObject CreateBall(Vector3 position, Style style)
        {
            if (ball == null)
            {
                var m = new MeshBuilder();
                // A white sphere of radius 0.5 (diameter 1), so scaling a shell by BallSize gives
                // that diameter. Colour comes only from the shell materials.
                AstralModels.Sphere(m, Vector3.zero, 0.5f, m.AddColor(Color.white, 0f), 0);
                ball = m.ToMesh("HazardBall");
            }
            var go = new GameObject("HazardShot");
            go.transform.position = position;
            AddShell(go.transform, style.BallSize,
                Vfx.FlatMaterial(new Color(style.Color.r, style.Color.g, style.Color.b, 0.95f)));
            // Only shots without gravity get the brighter inner shell and the point glow. Heavy
            // lobbed shots stay a plain solid ball.
            if (style.Gravity <= 0f)
            {
                AddShell(go.transform, style.BallSize * 0.6f,
                    Vfx.GlowMaterial(Color.Lerp(style.Color, Color.white, 0.4f)));
                Vfx.AddGlow(go.transform, Vector3.zero, style.Color, 9f * style.BallSize, 1.8f);
            }
            return go;
        }

        private static void AddShell(Transform parent, float size, Material material)
        {
            var go = new GameObject("Shell");
            // Passing false keeps the shell at its parent's origin, so it moves with the visual.
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = ball;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static void Clear()
        {
            foreach (Hazard hazard in active)
                if (hazard.Visual != null)
                    Destroy(hazard.Visual);
            active.Clear();
        }

        // A hazard that throws or has run its course is removed together with its visual.
        private void Update()
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                // The list can shrink by more than one entry during an earlier step, so indices
                // past the end are skipped rather than read.
                if (i >= active.Count)
                    continue;
                Hazard hazard = active[i];
                bool live;
                try
                {
                    // The age is measured from the local time the packet arrived, so clients run
                    // slightly apart.
                    live = Step(hazard, Time.time - hazard.Start);
                }
                catch (Exception e)
                {
                    // The first argument is the rate-limit key, so repeated failures of one kind
                    // do not flood the log.
                    Log.Limited("Hazard " + hazard.Kind, "Hazard " + hazard.Kind + " failed and was removed: " + e, error: true);
                    live = false;
                }
                if (live)
                    continue;
                if (hazard.Visual != null)
                    Destroy(hazard.Visual);
                active.Remove(hazard);
            }
        }

        private static bool Step(Hazard hazard, float age)
        {
            switch (hazard.Style.Shape)
            {
                case Shape.Blast: return StepBlast(hazard, age);
                case Shape.Pool:  return StepPool(hazard, age);
                case Shape.Wave:  return StepWave(hazard, age);
                // Every shape not handled above is a shot.
                default:          return StepShot(hazard, age);
            }
        }

        // The meteor comes down while the warning circle is open.
        private static bool StepBlast(Hazard hazard, float age)
        {
            if (age < hazard.Duration)
            {
                if (hazard.Kind != HazardKind.Slash)
                    Rim(hazard);
                if (hazard.Visual != null)
                {
                    float t = age / hazard.Duration;
                    // Height follows 1 − t², so the meteor starts slowly and speeds up. Halfway
                    // through the delay it is at 45·0.75 = 33.75 units, and it reaches the ground
                    // just as the delay ends.
                    hazard.Visual.transform.position = hazard.A + Vector3.up * (MeteorHeight * (1f - t * t));
                    Trail(hazard, hazard.Visual.transform.position);
                }
                return true;
            }
            // Runs on the first frame the age reaches the delay. Returning false removes the
            // hazard on that same frame.
            Detonate(hazard, hazard.A);
            return false;
        }

        private static void Rim(Hazard hazard)
        {
            // Sparks come at most every 0.04 seconds and only when Vfx.Near reports the centre
            // within 80 units.
            if (Time.time < hazard.NextTick || !Vfx.Near(hazard.A, 80f))
                return;
            hazard.NextTick = Time.time + 0.04f;
            RimSpark(hazard);
        }

        private static void RimSpark(Hazard hazard)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Places the spark at a random point on the circle's edge, 0.8 units above the ground.
            Vfx.Spark(hazard.A + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * hazard.Radius + Vector3.up * 0.8f,
                Vector3.up * 2.5f, hazard.Style.Color, 0.55f, 0.5f);
        }

        private static void Detonate(Hazard hazard, Vector3 center)
        {
            Style style = hazard.Style;
            if (hazard.Kind == HazardKind.Slash)
            {
                // The slash beam runs diagonally across the circle in a random horizontal
                // direction, from low on one side to high on the other.
                Vector3 side = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * hazard.Radius;
                Vfx.Beam(center + Vector3.up * 0.6f - side, center + Vector3.up * 2.4f + side, style.Color, 0.9f, 0.25f);
                Vfx.Burst(center + Vector3.up * 1.5f, style.Color, 10, 8f, 0.35f, 0.35f, 0.3f);
            }
            else if (hazard.Kind == HazardKind.IceSpike)
            {
                Vfx.Beam(center, center + Vector3.up * 4.5f, style.Color, 1.6f, 0.5f);
                Vfx.Beam(center, center + Vector3.up * 3.5f, Color.white, 0.7f, 0.4f);
                Vfx.Burst(center, style.Color, 12, 8f, 0.4f, 0.5f, 0.3f);
            }
            else
            {
                Vfx.Explosion(center, style.Color, hazard.Radius);
                if (hazard.Kind == HazardKind.Slam || hazard.Kind == HazardKind.Boulder)
                    Vfx.Puff(center, new Color(0.45f, 0.4f, 0.35f, 0.7f), 22, hazard.Radius, 2.4f, 1.4f, hazard.Radius * 0.7f);
                // Shake strength grows with radius; a radius-6 blast gives 14 + 18 = 32.
                Vfx.Shake(center, 14f + hazard.Radius * 3f, hazard.Kind == HazardKind.Slam ? 0.9f : 0.4f);
            }
            Sfx.Play(style.HitSound, center, 0.9f, style.Pitch, 90f);
            // The player is hit if within the radius horizontally and within 5 units vertically of
            // the point where the blast lands.
            if (Touches(center, hazard.Radius, 5f))
                Hurt(hazard, center);
        }

        private static bool StepPool(Hazard hazard, float age)
        {
            if (age >= hazard.Duration)
                return false;
            if (Time.time >= hazard.NextFx && Vfx.Near(hazard.A, 80f))
            {
                hazard.NextFx = Time.time + 0.05f;
                RimSpark(hazard);
                for (int i = 0; i < 2; i++)
                {
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * hazard.Radius;
                    Vfx.Spark(hazard.A + new Vector3(offset.x, 0.2f, offset.y),
                        Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f), hazard.Style.Color, UnityEngine.Random.Range(0.7f, 1.4f), 0.7f);
                }
            }
            // NextTick moves forward only when a tick lands. A player who steps in after a gap is
            // therefore hurt at once, and then again every 0.5 seconds while they stay inside.
            if (Time.time < hazard.NextTick || !Touches(hazard.A, hazard.Radius, 2.6f))
                return true;
            hazard.NextTick = Time.time + PoolTick;
            Sfx.Play(hazard.Style.HitSound, hazard.A, 0.5f, hazard.Style.Pitch, 40f);
            Hurt(hazard, hazard.A);
            return true;
        }

        private static bool StepWave(Hazard hazard, float age)
        {
            if (age < hazard.Duration)
            {
                if (Time.time < hazard.NextFx)
                    return true;
                hazard.NextFx = Time.time + 0.02f;
                // Spark positions lie on the upper half of a 6-unit sphere, and their velocity
                // points back toward the centre, so the sparks gather inward while the wave
                // charges.
                Vector3 offset = UnityEngine.Random.onUnitSphere * 6f;
                offset.y = Mathf.Abs(offset.y);
                Vfx.Spark(hazard.A + Vector3.up * 1.5f + offset, -offset * 2.2f, hazard.Style.Color, 0.5f, 0.45f);
                return true;
            }

            // Speed is at least 1. For radius 30 and speed 15, the ring is 15 units wide one
            // second after release and the wave ends at two seconds, which matches the
            // Radius/speed duration given to the rings.
            float speed = Mathf.Max(1f, hazard.B.x);
            float radius = (age - hazard.Duration) * speed;
            if (!hazard.Released)
            {
                hazard.Released = true;
                Vfx.Ring(hazard.A, hazard.Style.Color, 0.5f, hazard.Radius, hazard.Radius / speed, 1.8f);
                Vfx.Ring(hazard.A, Color.white, 0.5f, hazard.Radius, hazard.Radius / speed, 0.5f);
                Vfx.Burst(hazard.A + Vector3.up, hazard.Style.Color, 40, 14f, 0.6f, 0.7f, 1f);
                Sfx.Play(hazard.Style.HitSound, hazard.A, 1f, hazard.Style.Pitch, 100f);
                Vfx.Shake(hazard.A, 40f, 0.45f);
            }
            if (radius >= hazard.Radius)
                return false;

            // Only a grounded player on the ring's edge is hit, once per wave.
            if (hazard.HitLocal || !Session.LocalPlayerAlive)
                return true;
            PlayerMovement player = PlayerMovement.Instance;
            Vector3 offsetFromWave = player.transform.position - hazard.A;
            float above = Mathf.Abs(offsetFromWave.y);
            offsetFromWave.y = 0f;
            // Distance is measured flat on the ground; the player must also be within 6 units
            // vertically.
            if (player.grounded && above <= 6f && Mathf.Abs(offsetFromWave.magnitude - radius) <= WaveThickness)
            {
                hazard.HitLocal = true;
                Hurt(hazard, hazard.A);
            }
            return true;
        }

        private static bool StepShot(Hazard hazard, float age)
        {
            // A missing visual ends the shot, because its position is read from that object.
            if (age >= hazard.Duration || hazard.Visual == null)
                return false;
            Vector3 position = hazard.Visual.transform.position;
            // Gravity is applied to the velocity before moving, so a lob's path is close to, but
            // not exactly, the arc Lob worked out.
            hazard.B += Vector3.down * (hazard.Style.Gravity * Time.deltaTime);
            Vector3 step = hazard.B * Time.deltaTime;
            // Looks ahead along this frame's movement plus 0.3 units against solid geometry,
            // ignoring triggers, so a fast shot cannot pass through a wall between frames.
            bool blocked = Physics.Raycast(position, step, out RaycastHit hit, step.magnitude + 0.3f, GameRefs.SolidMask, QueryTriggerInteraction.Ignore);
            // Only the local player is tested. Each client's copy can therefore detonate at a
            // different place, on whoever it reaches there.
            bool struck = Session.LocalPlayerAlive &&
                (PlayerMovement.Instance.transform.position - position).sqrMagnitude < 2.2f * 2.2f;
            if (blocked || struck)
            {
                // Bursts at the surface it would have hit, or at the ball itself when it reached
                // the player.
                Detonate(hazard, blocked ? hit.point : position);
                return false;
            }
            hazard.Visual.transform.position = position + step;
            if (hazard.Style.Gravity > 0f)
                hazard.Visual.transform.Rotate(220f * Time.deltaTime, 140f * Time.deltaTime, 0f);
            // The trail is left at the position before this frame's move.
            Trail(hazard, position);
            return true;
        }

        private static void Trail(Hazard hazard, Vector3 position)
        {
            if (Time.time < hazard.NextFx || !Vfx.Near(position, 100f))
                return;
            // Trail effects are limited to one every 0.03 seconds and are shown only within 100
            // units.
            hazard.NextFx = Time.time + 0.03f;
            if (hazard.Style.Gravity > 0f)
                Vfx.Puff(position, new Color(0.45f, 0.4f, 0.35f, 0.5f), 1, 0.5f, 1.2f, 0.6f, 0.3f);
            else
                Vfx.Spark(position + UnityEngine.Random.insideUnitSphere * (0.3f * hazard.Style.BallSize),
                    Vector3.up, hazard.Style.Color, hazard.Style.BallSize, 0.5f);
        }

        /// <summary>
        /// Tests a flat cylinder: vertical distance up to height, and horizontal distance strictly
        /// below radius. With radius 4 and height 5, a player 3 units to the side and 2 above is
        /// inside.
        /// </summary>
        private static bool Touches(Vector3 center, float radius, float height)
        {
            if (!Session.LocalPlayerAlive)
                return false;
            Vector3 offset = PlayerMovement.Instance.transform.position - center;
            if (Mathf.Abs(offset.y) > height)
                return false;
            offset.y = 0f;
            return offset.sqrMagnitude < radius * radius;
        }

        // The victim reports its own hit to the host.
        private static void Hurt(Hazard hazard, Vector3 center)
        {
            // Hits are ignored while the player is invulnerable, has no local client, or is dead.
            if (StatusEffects.Invulnerable || LocalClient.instance == null || !Session.LocalPlayerAlive)
                return;
            PlayerMovement player = PlayerMovement.Instance;
            Vector3 position = player.transform.position;
            Style style = hazard.Style;
            // Damage is rounded to a whole number with a minimum of 1, so 0.4 becomes 1 and 12.6
            // becomes 13.
            ClientSend.PlayerHit(Mathf.Max(1, Mathf.RoundToInt(hazard.Damage)),
                LocalClient.instance.myId, 0f, 0, position);

            if (style.SlowFactor < 1f)
            {
                // The text appears only if the player was not already slowed, but the slow itself
                // is reapplied on every hit. Frost-coloured styles show "FROZEN".
                if (!StatusEffects.Slowed)
                    FloatingText.Show(Combat.InFrontOfPlayer(), style.Color == frost ? "FROZEN" : "SLOWED", style.Color, 1f);
                StatusEffects.Slow(style.SlowFactor, style.SlowSeconds);
            }
            else if (hazard.Kind == HazardKind.FirePool)
                FloatingText.Show(Combat.InFrontOfPlayer(), "BURNING", style.Color, 0.7f);

            // With no horizontal offset the push goes backwards from where the player faces.
            if (style.Knock <= 0f && style.Lift <= 0f)
                return;
            Vector3 away = position - center;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : -player.orientation.forward;
            // Grounded is cleared before the body is checked, so it is cleared even when no
            // Rigidbody is found.
            player.grounded = false;
            Rigidbody body = player.GetRb();
            if (body == null)
                return;
            // The total speed is capped at 30. A Slam from rest adds (26, 13), about 29.1, which
            // stays under the cap. Moving 5 units/s away beforehand makes (31, 13), about 33.6,
            // which is scaled down to 30.
            body.velocity = Vector3.ClampMagnitude(body.velocity + away * style.Knock + Vector3.up * style.Lift, 30f);
            player.PushPlayer();
        }
    }
}
