/*
 * Draws the game's short-lived visual effects from one scene object. Particle bursts go through
 * two world-space particle systems, rings and beams through a fixed pool of line renderers, and
 * impact flashes through a fixed pool of point lights. Each spawning call first checks the
 * distance to the player, then claims a pooled entry and fills it in, and Update ages every active
 * entry until it frees itself. The shared materials and textures are static and built lazily on
 * first use. Beacons, attached glows and model tinting create their own objects or material
 * copies, and the caller keeps them.
 */
using System.Collections.Generic;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Systems
{
    /// <summary>
    /// Shared visual effects: pooled world-space particles, line renderers for rings and beams, and short-lived
    /// point lights. Effects far from the player are skipped.
    /// </summary>
    public sealed class Vfx : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; every static effect method returns without doing anything while it is
        /// null, so effects before Awake or without this component are dropped.
        /// </summary>
        public static Vfx Instance { get; private set; }

        public static Material Additive
        {
            get
            {
                // The getter builds the shared texture and both base materials on first access, so
                // it works even before any Vfx component has woken.
                EnsureMaterials();
                return additive;
            }
        }

        public static Material AlphaBlend
        {
            get
            {
                EnsureMaterials();
                return alphaBlend;
            }
        }

        /// <summary>Plain alpha-blended line material for held rings.</summary>
        private static Material LineSolid
        {
            get
            {
                // Built once from the alpha-blend material with a plain white texture, so held
                // rings draw as even solid bands rather than soft dots.
                if (lineSolid == null)
                {
                    lineSolid = new Material(AlphaBlend)
                    {
                        name = "MuckAscendant_line",
                        hideFlags = HideFlags.DontSave,
                        mainTexture = Texture2D.whiteTexture,
                    };
                }
                return lineSolid;
            }
        }

        /// <summary>Additive material on a white texture, tinted with the given colour.</summary>
        public static Material GlowMaterial(Color color)
        {
            // Cached per exact colour value: colours that differ only slightly each get their own
            // material. A cached entry that has since been destroyed fails the null check and is
            // rebuilt.
            if (glowMaterials.TryGetValue(color, out Material material) && material != null)
            {
                return material;
            }
            material = new Material(Additive)
            {
                name = "Glow",
                hideFlags = HideFlags.DontSave,
                mainTexture = Texture2D.whiteTexture,
            };
            // The tint is set only when the shader exposes _TintColor, so with the Sprites/Default
            // fallback the glow material stays white. Alpha is forced to 1 and the whole colour
            // halved, e.g. (1, 0.4, 0, 0.3) becomes (0.5, 0.2, 0, 0.5).
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", new Color(color.r, color.g, color.b, 1f) * 0.5f);
            }
            glowMaterials[color] = material;
            return material;
        }

        /// <summary>A flat colour on the alpha-blended material.</summary>
        public static Material FlatMaterial(Color color)
        {
            if (flatMaterials.TryGetValue(color, out Material material) && material != null)
            {
                return material;
            }
            // Unlike GlowMaterial, the full colour with its alpha goes into the material colour,
            // so translucent flat colours blend as given.
            material = new Material(AlphaBlend)
            {
                name = "Flat",
                hideFlags = HideFlags.DontSave,
                mainTexture = Texture2D.whiteTexture,
                color = color,
            };
            flatMaterials[color] = material;
            return material;
        }

        /// <summary>
        /// Points per ring outline; the shared unit circle and ringBuffer are both sized by it.
        /// </summary>
        private const int RingPoints = 40;
        /// <summary>
        /// Rings and beams share this pool. When no line is free, Take reuses the oldest non-held
        /// one, so a flood of beams can cut short older rings.
        /// </summary>
        private const int LinePoolSize = 72;              // rings and beams
        private const int LightPoolSize = 12;
        private const float RingHeight = 0.95f;

        private readonly List<LineFx> lines = new List<LineFx>(LinePoolSize);
        private readonly List<LightFx> lights = new List<LightFx>(LightPoolSize);
        /// <summary>
        /// Scratch array that LayRing refills for each ring before handing it to the line.
        /// </summary>
        private readonly Vector3[] ringBuffer = new Vector3[RingPoints];

        private ParticleSystem glow;       // additive: bursts, trails, impacts
        private ParticleSystem smoke;      // alpha blended: dust, powder, gloom
        /// <summary>
        /// Unit circle in the XZ plane, built once by LayRing and shared by every ring.
        /// </summary>
        private static Vector3[] unitCircle;
        private static Texture2D softDot;
        private static Material additive;
        private static Material alphaBlend;
        private static Material lineSolid;
        private static readonly Dictionary<Color, Material> glowMaterials = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> flatMaterials = new Dictionary<Color, Material>();

        private void Awake()
        {
            // The last Vfx to wake becomes the shared instance used by the static methods.
            Instance = this;
            EnsureMaterials();
            // Capacities of 3000 and 1000 cap live particles per system; Emit calls beyond the cap
            // are dropped by the particle system.
            glow = CreateParticles("Glow", additive, 3000);
            smoke = CreateParticles("Smoke", alphaBlend, 1000);
            for (int i = 0; i < LinePoolSize; i++)
            {
                lines.Add(new LineFx { Line = CreateLine("Line" + i) });
            }
            for (int i = 0; i < LightPoolSize; i++)
            {
                lights.Add(new LightFx { Light = CreateLight("Flash" + i) });
            }
            // Both the end and the start of a session wipe every particle, line and light, so
            // nothing from one run carries into the next.
            Session.Ended += Clear;
            Session.Starting += Clear;
        }

        private void Clear()
        {
            glow.Clear();
            smoke.Clear();
            foreach (LineFx fx in lines)
            {
                // Marking a line Free makes Update skip it and lets Take hand it out first.
                fx.Kind = LineKind.Free;
                fx.Line.enabled = false;
            }
            foreach (LightFx fx in lights)
            {
                // Lights count as busy by their enabled flag alone; Duration is zeroed as well so
                // no stale timing survives.
                fx.Duration = 0f;
                fx.Light.enabled = false;
            }
        }

        #region Materials and meshes

        private static void EnsureMaterials()
        {
            // One null check guards the whole set, because all three assets are created together
            // below.
            if (additive != null)
            {
                return;
            }
            // A soft round dot, white so the particles' vertex colour sets the hue.
            softDot = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                name = "MuckAscendant_dot",
                wrapMode = TextureWrapMode.Clamp,
            };
            const int res = 64;
            var px = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    // d is 1 at the centre and falls linearly to 0 at the inscribed circle of
                    // radius 31.5 pixels; corners clamp to 0.
                    float d = Mathf.Clamp01(1f - new Vector2(x - (res - 1) / 2f, y - (res - 1) / 2f).magnitude / ((res - 1) / 2f));
                    // Smoothstep on d gives a soft edge: halfway out d is 0.5 and alpha is
                    // 0.5*0.5*(3-1) = 0.5, while at the rim both are 0.
                    px[y * res + x] = new Color(1f, 1f, 1f, d * d * (3f - 2f * d));
                }
            }
            softDot.SetPixels(px);
            // Mipmaps are rebuilt, and passing true makes the texture no longer readable, freeing
            // its CPU copy.
            softDot.Apply(true, true);

            // The additive particle shader, falling back to Sprites/Default when it is missing.
            Shader sprites = Shader.Find("Sprites/Default");
            // Shader.Find returns null when the shader is not in the build, so the null-coalescing
            // falls back to the sprites shader.
            additive = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? sprites)
            {
                name = "MuckAscendant_additive",
                mainTexture = softDot,
            };
            alphaBlend = new Material(sprites)
            {
                name = "MuckAscendant_alpha",
                mainTexture = softDot,
            };
            // DontSave keeps these runtime assets out of scene saving and unloading; they live for
            // the whole process.
            additive.hideFlags = alphaBlend.hideFlags = softDot.hideFlags = HideFlags.DontSave;
        }

        #endregion

        #region Pools

        private ParticleSystem CreateParticles(string name, Material material, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared while being configured, then started again at the
            // end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            // World simulation means emitted particles stay where they were spawned instead of
            // following the Vfx object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.playOnAwake = false;
            main.loop = true;
            main.startSpeed = 0f;
            ParticleSystem.EmissionModule emission = ps.emission;
            // Automatic emission and the emitter shape are off: particles appear only through
            // explicit Emit calls, which set position and velocity themselves.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            // Alpha over life runs 0.9 at birth, 0.8 at 45% of the lifetime and 0 at death,
            // multiplied into each particle's start colour.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.8f, 0.45f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size eases from the full start size down to 15% at the end of life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));
            ParticleSystem.LimitVelocityOverLifetimeModule drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            // Particles faster than 1.5 units per second are slowed by 6% per step, so fast bursts
            // spread quickly and then hang in place.
            drag.limit = 1.5f;
            drag.dampen = 0.06f;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The system has to be playing for the particles from Emit to simulate and render.
            ps.Play();
            return ps;
        }

        private LineRenderer CreateLine(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            // Lines default to the additive material; StartRing swaps held rings to the solid line
            // material.
            line.sharedMaterial = additive;
            line.useWorldSpace = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Two cap vertices round off the line ends.
            line.numCapVertices = 2;
            line.enabled = false;
            return line;
        }

        private Light CreateLight(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            // Pooled lights start disabled; Flash treats an enabled light as busy.
            light.enabled = false;
            return light;
        }

        #endregion

        #region Public effects

        /// <summary>True when the position is within audible/visible range, so far-away effects do not happen.</summary>
        public static bool Near(Vector3 position, float distance)
        {
            PlayerMovement player = PlayerMovement.Instance;
            // With no player instance this is false, which suppresses every distance-checked
            // effect. Squared lengths avoid a square root.
            return player != null && (player.transform.position - position).sqrMagnitude < distance * distance;
        }

        /// <summary>
        /// Particle counts are scaled by the density setting and rounded, e.g. 36 at density 0.5
        /// gives 18; density 0 gives 0, and Emit then returns early.
        /// </summary>
        private static int Scaled(int count) => Mathf.RoundToInt(count * ModConfig.ParticleDensity.Value);

        /// <summary>Bright burst: shine, sparks, embers.</summary>
        public static void Burst(Vector3 position, Color color, int count, float speed, float size, float life,
            float spread = 0.3f)
        {
            if (Instance != null)
            {
                // Bursts rise only by 15% of the speed, no extra lift, and default to a tight 0.3
                // spawn radius.
                Emit(Instance.glow, position, color, Scaled(count), speed, size, life, spread, lift: 0f);
            }
        }

        /// <summary>Outward burst that also rises: smoke, powder, dust kicked up from the ground.</summary>
        public static void Puff(Vector3 position, Color color, int count, float speed, float size, float life,
            float spread = 1f)
        {
            if (Instance != null)
            {
                // Puffs get a fixed 0.6 upward lift on top of the speed-based rise, and a wider
                // default spread.
                Emit(Instance.smoke, position, color, Scaled(count), speed, size, life, spread, lift: 0.6f);
            }
        }

        private static void Emit(ParticleSystem system, Vector3 position, Color color, int count, float speed,
            float size, float life, float spread, float lift)
        {
            // The particle cut-off is 160 units, tighter than the 200 units used for lines.
            if (count <= 0 || !Near(position, 160f))
            {
                return;
            }
            var burst = default(ParticleSystem.EmitParams);
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                // Each particle starts up to spread units from the centre along its own random
                // direction, then moves outward along that same direction.
                burst.position = position + dir * (spread * Random.value);
                // Speed varies from 35% to 100% of the given value, plus a rise of lift +
                // 0.15*speed; e.g. a Puff at speed 2 climbs 0.9 units per second on top of its
                // outward motion.
                burst.velocity = dir * (speed * Random.Range(0.35f, 1f)) + Vector3.up * (lift + speed * 0.15f);
                // Up to 25% whitening per particle varies the hue slightly inside one burst.
                burst.startColor = Color.Lerp(color, Color.white, Random.value * 0.25f);
                burst.startSize = size * Random.Range(0.6f, 1.25f);
                burst.startLifetime = life * Random.Range(0.6f, 1.15f);
                // Particles are emitted one at a time so that each one gets its own randomised
                // parameters.
                system.Emit(burst, 1);
            }
        }

        /// <summary>One directional spark, for orbs and trails.</summary>
        public static void Spark(Vector3 position, Vector3 velocity, Color color, float size, float life)
        {
            // Sparks skip both the distance check and count scaling; only a density of zero or
            // below turns them off.
            if (Instance == null || ModConfig.ParticleDensity.Value <= 0f)
            {
                return;
            }
            var burst = new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startColor = color,
                startSize = size,
                startLifetime = life,
            };
            Instance.glow.Emit(burst, 1);
        }

        /// <summary>An expanding or shrinking pulse on the ground.</summary>
        public static void Ring(Vector3 center, Color color, float fromRadius, float toRadius, float seconds,
            float width)
        {
            StartRing(center, color, fromRadius, toRadius, seconds, width, hold: false);
        }

        /// <summary>A solid ground warning: a fixed outer ring and a ring growing out to it.</summary>
        public static void Telegraph(Vector3 center, Color color, float radius, float seconds)
        {
            // The outer ring's start and end radii are equal, so Update never re-lays it along the
            // ground after the first layout.
            StartRing(center, color, radius, radius, seconds, 0.4f, hold: true);
            // The inner ring grows from 0.2 to the full radius over the same time, reaching the
            // outer ring when the warning ends.
            StartRing(center, color, 0.2f, radius, seconds, 0.3f, hold: true);
        }

        private static void StartRing(Vector3 center, Color color, float from, float to, float seconds, float width,
            bool hold)
        {
            // Take returns null when there is no instance, the point is beyond 200 units or every
            // line is a held ring, and then no ring is shown.
            LineFx fx = Take(center);
            if (fx == null)
            {
                return;
            }
            fx.Kind = LineKind.Ring;
            fx.Center = center;
            fx.Color = color;
            fx.FromRadius = from;
            fx.ToRadius = to;
            fx.Duration = seconds;
            fx.Width = width;
            fx.Hold = hold;
            // Held rings use the solid material and a fixed alpha in Paint, and Take never steals
            // them, so a warning stays readable until it expires.
            fx.Line.sharedMaterial = hold ? LineSolid : additive;
            fx.Line.loop = true;
            fx.Line.positionCount = RingPoints;
            // Instance is non-null here because Take returned a line only when it was set.
            Instance.LayRing(fx, from);
            // Painting at t = 0 sets the colour and width now rather than waiting for the next
            // Update.
            Instance.Paint(fx, 0f);
        }

        /// <summary>A straight beam, solid at first and thinning and fading over its life.</summary>
        public static void Beam(Vector3 from, Vector3 to, Color color, float width, float seconds)
        {
            LineFx fx = Take(from);
            if (fx == null)
            {
                return;
            }
            StartBeam(fx, color, width, seconds);
            // A beam is placed once; Update only fades and thins it and never moves its ends.
            fx.Line.positionCount = 2;
            fx.Line.SetPosition(0, from);
            fx.Line.SetPosition(1, to);
            Instance.Paint(fx, 0f);
        }

        /// <summary>A jagged bolt: fixed end points with randomly displaced points between them.</summary>
        public static void Lightning(Vector3 from, Vector3 to, Color color, float width, float seconds)
        {
            LineFx fx = Take(from);
            if (fx == null)
            {
                return;
            }
            StartBeam(fx, color, width, seconds);
            float length = Vector3.Distance(from, to);
            // About one point per 1.2 units plus one, clamped to 3..24; e.g. a 6-unit bolt gives
            // ceil(5)+1 = 6 points, and anything past about 27 units caps at 24.
            int points = Mathf.Clamp(Mathf.CeilToInt(length / 1.2f) + 1, 3, 24);
            fx.Line.positionCount = points;
            for (int i = 0; i < points; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / (float)(points - 1));
                if (i > 0 && i < points - 1)
                {
                    // Only the inner points are displaced, up to 12% of the length and never more
                    // than 0.9; a 6-unit bolt jitters by up to 0.72 while both ends stay exact.
                    p += Random.insideUnitSphere * Mathf.Min(0.9f, length * 0.12f);
                }
                fx.Line.SetPosition(i, p);
            }
            Instance.Paint(fx, 0f);
        }

        private static void StartBeam(LineFx fx, Color color, float width, float seconds)
        {
            fx.Kind = LineKind.Beam;
            fx.Color = color;
            fx.Width = width;
            fx.Duration = seconds;
            // Beams are never held, so Take may reuse them before they finish.
            fx.Hold = false;
            fx.Line.loop = false;
            // The material is reset because the pooled line may last have been a held ring on the
            // solid material.
            fx.Line.sharedMaterial = additive;
        }

        /// <summary>A short light that fades out over the given time, for impacts.</summary>
        public static void Flash(Vector3 position, Color color, float range, float intensity, float seconds)
        {
            if (Instance == null || !Near(position, 160f))
            {
                return;
            }
            // The first disabled light is taken; with all 12 lit, the flash is dropped rather than
            // replacing a running one.
            foreach (LightFx fx in Instance.lights)
            {
                if (!fx.Light.enabled)
                {
                    fx.Light.transform.position = position;
                    fx.Light.color = color;
                    fx.Light.range = range;
                    // The start intensity is also stored in the pool entry, because Update scales
                    // the light's intensity down from it each frame.
                    fx.Light.intensity = fx.Intensity = intensity;
                    fx.Duration = seconds;
                    fx.Start = Time.time;
                    fx.Light.enabled = true;
                    return;
                }
            }
        }

        /// <summary>A modest detonation: flash, burst, smoke and a ground ring.</summary>
        public static void Explosion(Vector3 position, Color color, float radius)
        {
            // The flash sits one unit above the centre, with a range of four times the radius.
            Flash(position + Vector3.up, color, radius * 4f, 5f, 0.45f);
            Burst(position, color, 36, radius * 3.2f, 0.55f, 0.7f, radius * 0.3f);
            // The smoke is the same colour at 35% brightness and half alpha, so it reads as a
            // darker cloud behind the bright burst.
            Puff(position, new Color(color.r * 0.35f, color.g * 0.35f, color.b * 0.35f, 0.5f), 10, radius * 0.8f,
                radius * 0.7f, 1.1f, spread: radius * 0.5f);
            Ring(position, color, radius * 0.25f, radius, 0.4f, 0.6f);
        }

        /// <summary>Shakes the camera when the player is close to where something goes off.</summary>
        public static void Shake(Vector3 source, float reach, float strength)
        {
            // Strength is scaled by the shake setting; anything at 0.01 or below, or a missing
            // camera shaker or player, does nothing.
            float scale = strength * ModConfig.ScreenShake.Value;
            if (scale <= 0.01f || CameraShaker.Instance == null || PlayerMovement.Instance == null)
            {
                return;
            }
            float distance = Vector3.Distance(PlayerMovement.Instance.transform.position, source);
            if (distance < reach)
            {
                // Shake falls off linearly with distance; e.g. a scale of 0.8 at 5 units from a
                // 20-unit reach gives 0.8*(1-0.25) = 0.6, clamped to 0..1.
                CameraShaker.Instance.DamageShake(Mathf.Clamp01(scale * (1f - distance / reach)));
            }
        }

        /// <summary>
        /// A free-standing light pillar (for example over a dropped item): two translucent cylinders and a
        /// point light.
        /// </summary>
        public static GameObject Beacon(Vector3 basePosition, Color color, float height, float width, float alpha)
        {
            // The beacon is not pooled or parented here; the caller owns the returned root and
            // must destroy it.
            var root = new GameObject("Beacon");
            root.transform.position = basePosition;
            for (int i = 0; i < 2; i++)
            {
                GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                part.name = i == 0 ? "Outer" : "Core";
                // The primitive's collider is destroyed immediately so the pillar never blocks
                // movement or raycasts, including in the same frame.
                UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
                part.transform.SetParent(root.transform, false);
                float scale = width * (i == 0 ? 1f : 0.4f);
                // Unity's cylinder primitive is 2 units tall, so a Y scale of half the height
                // together with the half-height offset puts its base at the root and its top at
                // the given height.
                part.transform.localScale = new Vector3(scale, height * 0.5f, scale);
                part.transform.localPosition = Vector3.up * (height * 0.5f);
                MeshRenderer mesh = part.GetComponent<MeshRenderer>();
                // The core is 40% of the outer width and 0.4 more opaque, capped at 1, so the
                // centre reads brighter.
                mesh.sharedMaterial = PillarMaterial(color, i == 0 ? alpha : Mathf.Min(1f, alpha + 0.4f));
                mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mesh.receiveShadows = false;
            }
            // The beacon's light sits 6 units up regardless of the pillar's height.
            AddGlow(root.transform, Vector3.up * 6f, color, 30f, 1.3f);
            return root;
        }

        private static readonly Dictionary<Color, Material> pillarMaterials = new Dictionary<Color, Material>();

        private static Material PillarMaterial(Color color, float alpha)
        {
            color.a = alpha;
            // The alpha is written into the colour before lookup, so the same hue at two alphas
            // caches two materials.
            if (pillarMaterials.TryGetValue(color, out Material material) && material != null)
            {
                return material;
            }
            material = new Material(Shader.Find("Sprites/Default"))
            {
                name = "Beacon",
                color = color,
                renderQueue = 3000,
                hideFlags = HideFlags.DontSave,
            };
            pillarMaterials[color] = material;
            return material;
        }

        /// <summary>A real light bound to a model so it travels with it (emitter lights, wings, tools).</summary>
        public static Light AddGlow(Transform parent, Vector3 localPosition, Color color, float range,
            float intensity)
        {
            // Unlike Flash, this light is not pooled and never fades; it lives as long as its
            // parent.
            var go = new GameObject("Glow");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            return light;
        }

        /// <summary>Recolours a model: its textures are made grey, then its colours are blended toward the tint
        /// and its emission is set to the tint.</summary>
        public static void Tint(GameObject root, Color tint, float amount, float emission)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are tinted; particle, line and other
                // renderers are left alone.
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                // The material copies are registered on the renderer's object so they are
                // destroyed together with it.
                OwnedMaterials owned = renderer.GetComponent<OwnedMaterials>();
                if (owned == null)
                {
                    owned = renderer.gameObject.AddComponent<OwnedMaterials>();
                }
                // Unity's materials property hands back per-renderer instances, so the changes
                // below affect only this model and not other users of the shared materials.
                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    owned.Add(material);
                    if (material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null)
                    {
                        // Textures are greyed first so the tint, not the original colouring, sets
                        // the hue.
                        material.SetTexture("_MainTex", Grayscale(material.GetTexture("_MainTex")));
                    }
                    if (material.HasProperty("_Color"))
                    {
                        // Each part keeps a slightly different tone, so they read as one shape rather than a flat
                        // plane; the alpha stays.
                        Color part = material.GetColor("_Color");
                        // Lighter parts get a stronger accent: a part of grayscale 0 gets 0.7
                        // times the tint, one of grayscale 1 gets 1.25 times.
                        Color accent = tint * Mathf.Lerp(0.7f, 1.25f, part.grayscale);
                        accent.a = part.a;
                        // amount blends from the original colour (0) to the full accent (1).
                        material.SetColor("_Color", Color.Lerp(part, accent, amount));
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        // The emission keyword must be on for the standard shaders to use
                        // _EmissionColor at all.
                        material.EnableKeyword("_EMISSION");
                        material.SetColor("_EmissionColor", tint * emission);
                    }
                }
            }
        }

        private static readonly Dictionary<Texture, Texture2D> grayscale = new Dictionary<Texture, Texture2D>();

        /// <summary>A brightened grey copy of the texture, at most 256 pixels a side.</summary>
        private static Texture Grayscale(Texture source)
        {
            // Results are cached per source texture; a destroyed cached copy fails the null check
            // and is rebuilt.
            if (grayscale.TryGetValue(source, out Texture2D known) && known != null)
            {
                return known;
            }
            // A texture that is already one of the grey copies is returned unchanged, so tinting a
            // model twice does not grey it again.
            if (grayscale.ContainsValue(source as Texture2D))
            {
                return source;
            }
            int width = Mathf.Min(source.width, 256);
            int height = Mathf.Min(source.height, 256);
            // Blitting into a render texture reads the source on the GPU, so the source texture
            // need not be readable; it is downsized to at most 256 on each side.
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            var copy = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                name = source.name + "_gray",
                filterMode = source.filterMode,
                wrapMode = source.wrapMode,
                hideFlags = HideFlags.DontSave,
            };
            // ReadPixels copies from the active render texture, which is why the target is made
            // active just before and the previous one restored just after.
            copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            Color[] pixels = copy.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                // The brightest channel is used rather than a luminance weighting, e.g. pure red
                // gives 1 and stays as bright as white.
                float brightness = Mathf.Max(pixels[i].r, Mathf.Max(pixels[i].g, pixels[i].b));
                // Brightness is remapped into 0.45..1: black becomes 0.45, mid 0.5 becomes 0.725.
                brightness = 0.45f + 0.55f * brightness;   // keep the texture detail, drop the colouring
                pixels[i] = new Color(brightness, brightness, brightness, pixels[i].a);
            }
            copy.SetPixels(pixels);
            copy.Apply(true, true);
            grayscale[source] = copy;
            return copy;
        }

        #endregion

        #region Rendering

        /// <summary>Picks the caller a line, reusing the oldest line that is not a hold the player still needs read.</summary>
        private static LineFx Take(Vector3 position)
        {
            // Lines have a wider cut-off than particles and flashes, 200 units against 160.
            if (Instance == null || !Near(position, 200f))
            {
                return null;
            }
            LineFx oldest = null;
            foreach (LineFx fx in Instance.lines)
            {
                // A free line ends the search at once; otherwise the earliest-started non-held
                // line is kept as the candidate.
                if (fx.Kind == LineKind.Free)
                {
                    oldest = fx;
                    break;
                }
                if (!fx.Hold && (oldest == null || fx.Start < oldest.Start))
                {
                    oldest = fx;
                }
            }
            // Null only when every line is a held ring still running.
            if (oldest == null)
            {
                return null;
            }
            // Start is reset and the line enabled here; callers fill in kind, colour and points
            // right after.
            oldest.Start = Time.time;
            oldest.Line.enabled = true;
            return oldest;
        }

        private void Update()
        {
            float now = Time.time;
            for (int i = 0; i < lines.Count; i++)
            {
                LineFx fx = lines[i];
                if (fx.Kind == LineKind.Free)
                {
                    continue;
                }
                // t is the fraction of the life used; at 1 or more the entry is freed and hidden
                // before any painting.
                float t = (now - fx.Start) / fx.Duration;
                if (t >= 1f)
                {
                    fx.Kind = LineKind.Free;
                    fx.Line.enabled = false;
                    continue;
                }
                // Rings whose radius does not change keep their first layout; growing or shrinking
                // ones are re-laid each frame at the interpolated radius.
                if (fx.Kind == LineKind.Ring && !Mathf.Approximately(fx.FromRadius, fx.ToRadius))
                {
                    LayRing(fx, Mathf.Lerp(fx.FromRadius, fx.ToRadius, t));
                }
                Paint(fx, t);
            }
            for (int i = 0; i < lights.Count; i++)
            {
                LightFx fx = lights[i];
                if (!fx.Light.enabled)
                {
                    continue;
                }
                float t = (now - fx.Start) / fx.Duration;
                if (t >= 1f)
                {
                    fx.Light.enabled = false;
                }
                else
                {
                    // Intensity falls linearly, e.g. halfway through it is at half of the start
                    // value.
                    fx.Light.intensity = fx.Intensity * (1f - t);
                }
            }
        }

        private void Paint(LineFx fx, float t)
        {
            Color color = fx.Color;
            // Held rings stay at 0.85 alpha; others fade as 1 - t², slowly at first and fast near
            // the end, e.g. 0.75 at half life.
            color.a = fx.Hold ? 0.85f : 1f - t * t;
            fx.Line.startColor = fx.Line.endColor = color;
            // Beams also thin linearly to nothing; rings keep their width.
            fx.Line.widthMultiplier = fx.Kind == LineKind.Beam ? fx.Width * (1f - t) : fx.Width;
        }

        private void LayRing(LineFx fx, float radius)
        {
            if (unitCircle == null)
            {
                unitCircle = new Vector3[RingPoints];
                for (int i = 0; i < RingPoints; i++)
                {
                    float angle = i * Mathf.PI * 2f / RingPoints;
                    unitCircle[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                }
            }
            for (int i = 0; i < RingPoints; i++)
            {
                Vector3 point = fx.Center + unitCircle[i] * radius;
                // The ray starts 12 units above each point and reaches 30 units down, so ground
                // from 12 above to 18 below is found; a miss leaves the point at the centre's
                // height.
                if (Physics.Raycast(point + Vector3.up * 12f, Vector3.down, out RaycastHit hit, 30f,
                    GameRefs.GroundMask, QueryTriggerInteraction.Ignore))
                {
                    point.y = hit.point.y;
                }
                // Each point is lifted a fixed 0.95 above the ground so the ring is not hidden in
                // uneven terrain.
                point.y += RingHeight;
                ringBuffer[i] = point;
            }
            fx.Line.SetPositions(ringBuffer);
        }

        private enum LineKind
        {
            Free,
            Ring,
            Beam,
        }

        /// <summary>
        /// One pooled line entry; Kind Free means the entry is unused and Update skips it.
        /// </summary>
        private sealed class LineFx
        {
            public LineRenderer Line;
            public LineKind Kind;
            /// <summary>
            /// Start is in Time.time seconds and is also the reuse order for Take.
            /// </summary>
            public float Start;
            public float Duration;
            public float Width;
            public float FromRadius;
            public float ToRadius;
            public bool Hold;
            public Vector3 Center;
            public Color Color;
        }

        /// <summary>
        /// One pooled flash; it counts as busy while its light is enabled, not by any field here.
        /// </summary>
        private sealed class LightFx
        {
            public Light Light;
            public float Start;
            public float Duration;
            public float Intensity;
        }

        #endregion
    }

    /// <summary>
    /// Destroys the per-renderer material copies it was given when its object goes away.
    /// </summary>
    public sealed class OwnedMaterials : MonoBehaviour
    {
        public void Add(Material material)
        {
            // Duplicates are skipped, so registering the same material on repeated Tint calls
            // destroys it only once.
            if (!items.Contains(material))
            {
                items.Add(material);
            }
        }

        private void OnDestroy()
        {
            foreach (Material material in items)
            {
                if (material != null)
                {
                    // Destroyed materials compare equal to null in Unity, so already-destroyed
                    // entries are skipped.
                    UnityEngine.Object.Destroy(material);
                }
            }
            items.Clear();
        }

        private readonly List<Material> items = new List<Material>();
    }
}
