/*
 * Builds item meshes in code by adding palette colors to a MeshBuilder and then calling its Prism,
 * Box, Blade and Triangle primitives with hard-coded coordinates. Each factory that returns a
 * MeshBuilder creates a fresh one and registers its colors first, because every later primitive
 * takes the color indexes those AddColor calls return. The helpers Spike, Lobe and Sphere add
 * compound shapes into a builder they are handed. Lobe assembles its shape in a scratch builder
 * and then copies the triangles over. The boss gems reuse Shard with their own tint to draw their
 * icons.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MuckAscendant.Items
{
    // Procedural item models assembled from prisms, boxes, extruded blades and spheres.
    public static class AstralModels
    {
        /// <summary>
        /// Shared palette in three families: astral cyan, void violet, and pearl, gold and iron
        /// accents. Each Light and Deep entry brackets its base hue, so a model can shade facets of
        /// one hue lighter or darker.
        /// </summary>
        public static readonly Color Astral      = new Color(0.36f, 0.92f, 1.00f);
        public static readonly Color AstralLight = new Color(0.82f, 1.00f, 1.00f);
        public static readonly Color AstralDeep  = new Color(0.12f, 0.46f, 0.80f);
        public static readonly Color Void        = new Color(0.55f, 0.18f, 1.00f);
        public static readonly Color VoidLight   = new Color(0.95f, 0.45f, 1.00f);
        public static readonly Color VoidDeep    = new Color(0.17f, 0.07f, 0.34f);
        public static readonly Color Pearl       = new Color(0.80f, 0.78f, 1.00f);
        public static readonly Color Gold        = new Color(1.00f, 0.78f, 0.28f);
        public static readonly Color Iron        = new Color(0.22f, 0.20f, 0.30f);

        /// <summary>
        /// Five Spikes rise from almost the same base height near the origin, each tilted its own
        /// way. The tallest goes nearly straight up at length 1.75, and the others lean outward at
        /// lengths from 0.9 to 1.25. The three colors rotate between neighbouring spikes so
        /// adjacent facets differ.
        /// </summary>
        public static MeshBuilder Crystal(Color body, Color light, Color deep)
        {
            var b = new MeshBuilder();
            int a = b.AddColor(body, 0.45f), hi = b.AddColor(light, 0.7f), lo = b.AddColor(deep, 0.25f);
            // a robust five-spike star cluster that still reads well edge-on
            Spike(b, new Vector3(0f, -0.55f, 0f), new Vector3(0.05f, 1f, 0f), 1.75f, 0.30f, a, hi);
            // Directions need not be unit length because Spike normalizes them. (0.75, 1, 0.2) has
            // a length of about 1.27, yet this spike still reaches exactly 1.15 from its root.
            Spike(b, new Vector3(0.12f, -0.5f, 0.05f), new Vector3(0.75f, 1f, 0.2f), 1.15f, 0.21f, hi, a);
            Spike(b, new Vector3(-0.12f, -0.5f, 0.02f), new Vector3(-0.7f, 1f, -0.15f), 1.25f, 0.22f, a, lo);
            Spike(b, new Vector3(0.02f, -0.5f, -0.12f), new Vector3(0.25f, 1f, -0.9f), 0.95f, 0.19f, lo, a);
            Spike(b, new Vector3(-0.02f, -0.5f, 0.12f), new Vector3(-0.2f, 1f, 0.9f), 0.9f, 0.18f, lo, hi);
            return b;
        }

        /// <summary>
        /// Builds one spike as two six-sided prisms along the direction. The shaft runs from the
        /// root to a neck at 68% of the length and widens from 75% of the radius to the full
        /// radius. The tip then runs from the neck to the full length, narrowing to radius 0. For
        /// length 1.75 and radius 0.30, the neck sits 1.19 out, the shaft widens from 0.225 to
        /// 0.30, and the tip covers the last 0.56.
        /// </summary>
        static void Spike(MeshBuilder b, Vector3 root, Vector3 direction, float length, float radius, int color, int alt)
        {
            // Vector3 is a struct, so normalizing changes only this local copy. Without it, the
            // distance to the neck and tip would also scale with the direction's magnitude.
            direction.Normalize();
            var neck = root + direction * (length * 0.68f);
            b.Prism(root, neck, radius * 0.75f, radius, 6, color, alt);
            b.Prism(neck, root + direction * length, radius, 0f, 6, color, alt);
        }

        /// <summary>
        /// Two five-sided prisms share a girdle just above the origin and taper to radius 0. One
        /// points up and slightly right, the other down and slightly left, so the stone reads as a
        /// tilted double point. Two small four-sided splinters branch up and down from one shared
        /// point on the right flank.
        /// </summary>
        public static MeshBuilder Shard(Color body, Color light, Color deep)
        {
            var b = new MeshBuilder();
            int a = b.AddColor(body, 0.40f), hi = b.AddColor(light, 0.75f), lo = b.AddColor(deep, 0.2f);
            var girdle = new Vector3(0f, 0.05f, 0f);
            b.Prism(girdle, new Vector3(0.16f, 0.95f, 0f), 0.36f, 0f, 5, a, hi);
            b.Prism(girdle, new Vector3(-0.10f, -0.75f, 0.05f), 0.36f, 0f, 5, lo, a);
            b.Prism(new Vector3(0.42f, -0.25f, 0.1f), new Vector3(0.62f, 0.25f, 0.1f), 0.15f, 0f, 4, hi, a);
            b.Prism(new Vector3(0.42f, -0.25f, 0.1f), new Vector3(0.36f, -0.62f, 0.1f), 0.15f, 0f, 4, lo, a);
            return b;
        }

        // Ore ingot: a faceted mining cut topped with a metal plate and a bright astral inlay cross
        public static MeshBuilder Ingot(Color top, Color side, Color inlay)
        {
            // The cut spans y -0.28 to 0.28 and narrows from radius 1 to 0.78 toward its top. A
            // thin plate sits just above it, and the inlay cross lies on the plate.
            var b = new MeshBuilder();
            int t = b.AddColor(top, 0.12f), s = b.AddColor(side);
            int i = b.AddColor(inlay, 0.85f);
            b.Prism(new Vector3(0f, -0.28f, 0f), new Vector3(0f, 0.28f, 0f),
                1f, 0.78f, 4, s, t, Mathf.PI * 0.25f);     // diamond cut, rotated
            b.Box(new Vector3(0f, 0.30f, 0f), new Vector3(0.95f, 0.05f, 0.95f), t);
            // The two inlay bars have the same size with X and Z swapped, so they cross at the
            // centre as an even cross.
            b.Box(new Vector3(0f, 0.35f, 0f), new Vector3(0.72f, 0.05f, 0.14f), i);
            b.Box(new Vector3(0f, 0.35f, 0f), new Vector3(0.14f, 0.05f, 0.72f), i);
            // Scaling after assembly flattens the finished ingot by 1.05 in X, 0.85 in Y and 0.65
            // in Z. The square inlay cross therefore ends up about 0.76 long in X and 0.47 in Z.
            return b.Transform(Quaternion.identity, new Vector3(1.05f, 0.85f, 0.65f), Vector3.zero);
        }

        // ---- weapons --------------------------------------------------------

        public static MeshBuilder Cleaver()
        {
            // The cleaver lies along Z. The haft runs from -0.75 to 0.10, and a gold cap behind it
            // tapers to a point at -0.95.
            var b = new MeshBuilder();
            int pearl = b.AddColor(Pearl, 0.08f), astral = b.AddColor(Astral, 0.9f);
            int light = b.AddColor(AstralLight, 1f), steel = b.AddColor(Iron), gold = b.AddColor(Gold, 0.1f);
            // tapered, ribbed alchemical steel haft
            b.Prism(new Vector3(0f, 0f, -0.75f), new Vector3(0f, 0f, 0.10f), 0.065f, 0.060f, 6, steel, -1);
            b.Prism(new Vector3(0f, 0f, -0.75f), new Vector3(0f, 0f, -0.95f), 0.11f, 0f, 6, gold, -1);
            // Three rings at z -0.55, -0.33 and -0.11, spaced 0.22 apart, all within the haft.
            for (int i = 0; i < 3; i++) b.Box(new Vector3(0f, 0f, -0.55f + i * 0.22f),
                new Vector3(0.15f, 0.15f, 0.05f), gold);          // grip rings
            // gilded guard, then the pearl blade with an astral edge
            b.Blade(new Vector2[] {
                new Vector2(0.06f, -0.42f), new Vector2(0.20f, -0.50f), new Vector2(0.30f, -0.1f),
                new Vector2(0.30f, 0.1f), new Vector2(0.20f, 0.50f), new Vector2(0.06f, 0.42f) },
                0.17f, 0.08f, gold, gold, 0.35f);
            // The outline goes once around the blade. It starts at x 0.28 at the guard, widens to
            // 0.34 at x 2.0, reaches the point at (2.75, 0.02), then returns along the lower edge.
            b.Blade(new Vector2[] {
                new Vector2(0.28f, -0.17f), new Vector2(0.28f, 0.17f), new Vector2(0.75f, 0.30f),
                new Vector2(2.0f, 0.34f), new Vector2(2.75f, 0.02f), new Vector2(2.2f, -0.26f),
                new Vector2(0.75f, -0.24f) }, 0.13f, 0.02f, pearl, astral, 0.28f);
            // skewered pommel and a phantom thread of light drawn out ahead of the point
            b.Prism(new Vector3(0.10f, 0.02f, 0.95f), new Vector3(-0.10f, 0.02f, 0.95f), 0.11f, 0.11f, 6, light, -1);
            // The thread is a thin light-colored box centred at z 1.5, ahead of the pommel prism
            // at z 0.95.
            b.Box(new Vector3(0f, 0.02f, 1.5f), new Vector3(0.15f, 0.045f, 0.80f), light);
            return b;
        }

        // A long formal scepter: the crown-tipped point of a dueling blade fused to a glowing globe.
        public static MeshBuilder Scepter()
        {
            // The shaft runs along Z from -0.9 to 1.35, thickening from 0.045 to 0.060. A
            // five-sided gold cap sits behind it and two gold collars sit along it. A crown cone
            // at z 1.25 to 1.45 leads into the barbs and the globe.
            var b = new MeshBuilder();
            int steel = b.AddColor(Iron), void_ = b.AddColor(Void, 0.35f), gold = b.AddColor(Gold, 0.1f);
            int light = b.AddColor(VoidLight, 1f), glow = b.AddColor(Void, 0.9f);
            b.Prism(new Vector3(0f, 0f, -0.9f), new Vector3(0f, 0f, 1.35f), 0.045f, 0.060f, 6, steel, -1);
            b.Prism(new Vector3(0f, 0f, -0.9f), new Vector3(0f, 0f, -1.12f), 0.09f, 0f, 5, gold, -1);
            b.Box(new Vector3(0f, 0f, 0.35f), new Vector3(0.13f, 0.13f, 0.06f), gold);
            b.Box(new Vector3(0f, 0f, 0.75f), new Vector3(0.14f, 0.14f, 0.06f), gold);
            // a sharp lower crown/collar supports the sphere without behaving like a heavy mace head.
            b.Prism(new Vector3(0f, 0f, 1.25f), new Vector3(0f, 0f, 1.45f), 0.06f, 0.17f, 6, gold, -1);
            // Four barbs sit at 45, 135, 225 and 315 degrees around Z. Each is bent in two
            // segments: rooted 0.15 from the axis at z 1.42, flaring to 0.40 at z 1.72, then
            // closing back to 0.17 at z 2.18. The globe (radius 0.2 at z 1.78) spans z 1.58 to
            // 1.98, so the barbs bulge well out past its middle and close in again beyond its far
            // side.
            for (int i = 0; i < 4; i++)
            {
                Quaternion r = Quaternion.Euler(0f, 0f, i * 90f + 45f);
                Vector3 root = r * new Vector3(0f, 0.15f, 1.42f);
                Vector3 barb = r * new Vector3(0f, 0.4f, 1.72f);
                Vector3 tip = r * new Vector3(0f, 0.17f, 2.18f);
                b.Prism(root, barb, 0.060f, 0.065f, 4, void_, steel);
                b.Prism(barb, tip, 0.065f, 0f, 4, void_, steel);
            }
            Sphere(b, new Vector3(0f, 0f, 1.78f), 0.2f, light, glow);
            return b;
        }

        public static MeshBuilder EclipseBlade()
        {
            // The blade runs along Z. An iron handle spans z -0.7 to 0.15 with a gold cap behind
            // it, and the moon and blade segments lie ahead of it.
            var b = new MeshBuilder();
            int black = b.AddColor(new Color(0.1f, 0.07f, 0.16f));
            int pink = b.AddColor(new Color(1f, 0.25f, 0.62f), 1f), gold = b.AddColor(Gold, 0.25f), iron = b.AddColor(Iron);
            int moon = b.AddColor(new Color(1f, 0.86f, 0.55f), 1f);
            b.Prism(new Vector3(0f, 0f, -0.7f), new Vector3(0f, 0f, 0.15f), 0.060f, 0.055f, 6, iron, -1);
            b.Prism(new Vector3(0f, 0f, -0.7f), new Vector3(0f, 0f, -0.88f), 0.1f, 0f, 6, gold, -1);
            // a moon body between the blade planes, with an offset dark disc biting out the crescent
            b.Prism(new Vector3(0.07f, 0f, 0.3f), new Vector3(-0.07f, 0f, 0.3f), 0.27f, 0.27f, 12, moon, gold);
            // The dark disc is wider along X than the moon (±0.10 against ±0.07), so it covers
            // both faces of the moon. Its 0.03 shift in Y leaves a crescent of the moon's rim
            // showing on one side only.
            b.Prism(new Vector3(0.1f, 0.03f, 0.3f), new Vector3(-0.1f, 0.03f, 0.3f), 0.19f, 0.19f, 10, black, -1);
            // curved dark segments along the outer edge with thin rose segments along the inner edge
            var outerA = new Vector2[] { new Vector2(0.45f, 0.13f), new Vector2(1.0f, 0.26f), new Vector2(1.6f, 0.3f), new Vector2(2.15f, 0.2f), new Vector2(2.7f, -0.12f) };
            var innerA = new Vector2[] { new Vector2(0.45f, -0.13f), new Vector2(1.0f, -0.08f), new Vector2(1.6f, -0.07f), new Vector2(2.15f, -0.12f), new Vector2(2.7f, -0.12f) };
            // Builds four segments between consecutive stations of the two edge polylines. Each
            // segment is split 30% of the way from the inner edge toward the outer edge: a black
            // quad covers the outer 70% and a thinner pink quad the inner 30%. At station 0, inner
            // (0.45, -0.13) and outer (0.45, 0.13) split at (0.45, -0.052). At the last station
            // both polylines meet at (2.7, -0.12), so the split lands there too and both final
            // quads narrow to the tip.
            for (int i = 0; i < 4; i++)
            {
                Vector2 a0 = Vector2.Lerp(innerA[i], outerA[i], 0.3f), a1 = Vector2.Lerp(innerA[i + 1], outerA[i + 1], 0.3f);
                b.Blade(new[] { a0, outerA[i], outerA[i + 1], a1 }, 0.10f, 0.05f, black, black, 0.35f);
                b.Blade(new[] { innerA[i], a0, a1, innerA[i + 1] }, 0.08f, 0.015f, pink, pink, 0.35f);
            }
            // Two small four-sided spurs rise from the upper edge at z 1.0 and 1.55. Each leans
            // back toward the handle as it climbs.
            b.Prism(new Vector3(0f, 0.25f, 1.0f), new Vector3(0f, 0.55f, 0.82f), 0.06f, 0f, 4, black, pink);
            b.Prism(new Vector3(0f, 0.28f, 1.55f), new Vector3(0f, 0.55f, 1.4f), 0.055f, 0f, 4, black, pink);
            return b;
        }

        public static MeshBuilder OmniTool()
        {
            // The handle runs along Z from -0.65 to 1.20, and the tool head gathers around the
            // gear base at z 1.05.
            var b = new MeshBuilder();
            int steel = b.AddColor(Iron), gold = b.AddColor(Gold, 0.1f), pearl = b.AddColor(Pearl, 0.08f);
            int astral = b.AddColor(Astral, 0.9f), light = b.AddColor(AstralLight, 1f);
            // six-sided handle with a gilded tang
            b.Prism(new Vector3(0f, 0f, -0.65f), new Vector3(0f, 0f, 1.20f), 0.055f, 0.050f, 6, steel, -1);
            b.Prism(new Vector3(0f, 0f, -0.65f), new Vector3(0f, 0f, -0.80f), 0.09f, 0f, 6, gold, -1);
            b.Box(new Vector3(0f, 0f, 0.60f), new Vector3(0.13f, 0.13f, 0.06f), gold);
            // gilded gear base with a glowing hub
            b.Box(new Vector3(0f, 0f, 1.05f), new Vector3(0.22f, 0.24f, 0.28f), gold);
            b.Prism(new Vector3(0.14f, 0f, 1.05f), new Vector3(-0.14f, 0f, 1.05f), 0.09f, 0.09f, 6, light, -1);
            // A two-stage arm rises in +Y from the gear base. The pearl stage goes from y 0.1 to
            // 0.5, and the astral stage continues to y 0.86 while curling back to z 0.72. The
            // extra π/4 argument turns both four-sided cross-sections, as in the ingot's rotated
            // cut.
            b.Prism(new Vector3(0f, 0.1f, 1.08f), new Vector3(0f, 0.5f, 1.0f), 0.11f, 0.08f, 4, pearl, -1, Mathf.PI * 0.25f);
            b.Prism(new Vector3(0f, 0.5f, 1.0f), new Vector3(0f, 0.86f, 0.72f), 0.08f, 0f, 4, astral, -1, Mathf.PI * 0.25f);
            // appraisal spatula flanking, rotated forks below
            b.Blade(new[] { new Vector2(0.93f, -0.1f), new Vector2(1.17f, -0.1f), new Vector2(1.32f, -0.34f), new Vector2(0.72f, -0.34f) }, 0.12f, 0.07f, pearl, pearl, 0.35f);
            // The fork outline starts at y -0.33, 0.01 inside the spatula's lower edge at -0.34.
            // The two blades therefore overlap slightly instead of leaving a gap.
            b.Blade(new[] { new Vector2(1.32f, -0.33f), new Vector2(0.72f, -0.33f), new Vector2(0.58f, -0.5f), new Vector2(0.8f, -0.6f), new Vector2(1.2f, -0.62f), new Vector2(1.46f, -0.52f) }, 0.07f, 0.01f, astral, astral, 0.35f);
            // final prism hint
            b.Prism(new Vector3(0f, 0f, 1.18f), new Vector3(0f, 0f, 1.5f), 0.08f, 0f, 6, light, astral);
            return b;
        }

        // ---- relics ---------------------------------------------------------

        public static MeshBuilder ShadowEssence()
        {
            // A dark sphere body has three flame points rising from it. Two ember boxes sit on its
            // -Z face as eyes, tilted +22° and -22° about Z so they mirror each other's slant.
            var b = new MeshBuilder();
            int dark = b.AddColor(new Color(0.20f, 0.10f, 0.36f), 0.2f);
            int glow = b.AddColor(new Color(0.48f, 0.22f, 0.86f), 0.5f);
            int ember = b.AddColor(new Color(0.96f, 0.76f, 1f), 1f);
            Sphere(b, new Vector3(0f, -0.2f, 0f), 0.48f, dark, glow);
            // The central flame is seven-sided and rises to y 1.0. The two side flames are
            // five-sided and shorter, leaning out to x 0.52 and -0.46.
            b.Prism(new Vector3(0f, 0.05f, 0f), new Vector3(0.1f, 1f, 0f), 0.38f, 0f, 7, glow, dark);
            b.Prism(new Vector3(0.25f, -0.1f, 0f), new Vector3(0.52f, 0.62f, 0f), 0.2f, 0f, 5, dark, glow);
            b.Prism(new Vector3(-0.25f, -0.1f, 0f), new Vector3(-0.46f, 0.5f, 0f), 0.20f, 0f, 5, dark, glow);
            b.Box(new Vector3(0.12f, -0.12f, -0.44f), new Vector3(0.17f, 0.09f, 0.12f),
                Quaternion.Euler(0f, 0f, 22f), ember);                    // slanted eyes
            b.Box(new Vector3(-0.22f, -0.12f, -0.4f), new Vector3(0.17f, 0.09f, 0.12f),
                Quaternion.Euler(0f, 0f, -22f), ember);
            return b;
        }

        // The two-lobed void relic: each lobe is an extruded outline turned edge-on
        public static MeshBuilder VoidHeart()
        {
            // Both lobes come from one outline. Lobe mirrors it in X for side -1, so the halves
            // are symmetric, and the right lobe gets a light rim while the left gets a deep one.
            // The outline's first and last points lie on x = 0, so the mirrored halves meet along
            // the centre line.
            var b = new MeshBuilder();
            int flesh = b.AddColor(new Color(0.78f, 0.20f, 0.95f), 0.55f);
            int light = b.AddColor(VoidLight, 0.9f), deep = b.AddColor(VoidDeep, 0.3f);
            int rune = b.AddColor(Gold, 0.2f);
            var outline = new[] { new Vector2(0f, 0.32f), new Vector2(-0.22f, 0.62f), new Vector2(-0.58f, 0.60f),
                new Vector2(-0.78f, 0.25f), new Vector2(-0.60f, -0.20f), new Vector2(0f, -0.85f) };
            Lobe(b, outline, 1f, flesh, light);
            Lobe(b, outline, -1f, flesh, deep);
            b.Box(new Vector3(0f, -0.10f, 0f), new Vector3(0.10f, 0.95f, 0.50f), rune);  // gold fissure
            // A wide flat gold bar at y 0.10 crosses the vertical fissure, completing the gold
            // cross over the seam.
            b.Box(new Vector3(0f, 0.10f, 0f), new Vector3(1.4f, 0.09f, 0.46f), rune);
            return b;
        }

        /// <summary>
        /// Builds one lobe in a scratch builder, then copies its triangles into b in the caller's
        /// colors. The outline's x is multiplied by side (1 or -1), extruded with Blade, and turned
        /// 90° about Y before copying. The copy reads lobe.Vertices three at a time as triangles.
        /// Triangles 0, 3, 6 and so on take the rim color and the rest take the body color, so
        /// which faces get the rim follows the order in which Blade emitted them.
        /// </summary>
        static void Lobe(MeshBuilder b, Vector2[] outline, float side, int color, int rim)
        {
            var lobe = new MeshBuilder();
            // The scratch builder gets one color so that Blade can be given index 0. That white
            // never reaches b, because every triangle is recolored during the copy.
            lobe.AddColor(Color.white);
            var pts = new Vector2[outline.Length];
            for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2(outline[i].x * side, outline[i].y);
            lobe.Blade(pts, 0.6f, 0.12f, 0, 0, 0.45f);
            // The return value is unused. The copy loop below reads lobe.Vertices after this call,
            // so the rotation has to come first.
            lobe.Transform(Quaternion.Euler(0f, 90f, 0f), Vector3.one, Vector3.zero);

            // The i + 2 < Count bound stops before any trailing vertices that do not make up a
            // full triple.
            for (int i = 0; i + 2 < lobe.Vertices.Count; i += 3)
            {
                int surfaceColor = (i / 3) % 3 == 0 ? rim : color;
                b.Triangle(lobe.Vertices[i], lobe.Vertices[i + 1], lobe.Vertices[i + 2], surfaceColor);
            }
        }

        public static MeshBuilder VoidSigil()
        {
            // Layers step inward and further back along -Z. A gold hexagonal plate of radius 0.95
            // sits in front, then an iron face, then a ten-sided star disc, then an eight-sided
            // well at the back.
            var b = new MeshBuilder();
            int frame = b.AddColor(Iron), gold = b.AddColor(Gold, 0.15f);
            int star = b.AddColor(VoidLight, 1f), well = b.AddColor(Void, 0.8f);
            // gilt iron ring in a deeper relief, with a six-rayed star well
            b.Prism(new Vector3(0f, 0f, 0.1f), new Vector3(0f, 0f, -0.1f), 0.95f, 0.95f, 6, gold, -1);
            b.Prism(new Vector3(0f, 0f, 0.1f), new Vector3(0f, 0f, -0.14f), 0.80f, 0.78f, 6, frame, -1);
            b.Prism(new Vector3(0f, 0f, -0.12f), new Vector3(0f, 0f, -0.20f), 0.34f, 0.28f, 10, star, -1);
            b.Prism(new Vector3(0f, 0f, -0.18f), new Vector3(0f, 0f, -0.25f), 0.17f, 0.12f, 8, well, -1);
            // Six rays sit every 60° about Z. The same rotation places each ray's centre 0.53 from
            // the axis and turns the box so its long 0.24 side points outward.
            for (int i = 0; i < 6; i++)
            {
                Quaternion r = Quaternion.Euler(0f, 0f, i * 60f);
                b.Box(r * new Vector3(0f, 0.53f, -0.15f), new Vector3(0.07f, 0.24f, 0.06f), r, star);
            }
            return b;
        }

        // A graceful emissive spindle with two curved wings, rotated so the charm reads from the
        // same display camera as the rest of the generation.
        public static MeshBuilder PhoenixEmber()
        {
            // The body is two seven-sided cones sharing a base at y -0.35. One rises to y 0.95 and
            // the other drops to y -0.75.
            var b = new MeshBuilder();
            int red = b.AddColor(new Color(1f, 0.24f, 0.08f), 0.7f), orange = b.AddColor(new Color(1f, 0.55f, 0.1f), 0.8f);
            int yellow = b.AddColor(new Color(1f, 0.92f, 0.45f), 1f);
            b.Prism(new Vector3(0f, -0.35f, 0f), new Vector3(0.05f, 0.95f, 0f), 0.42f, 0f, 7, red, orange);
            b.Prism(new Vector3(0f, -0.35f, 0f), new Vector3(0f, -0.75f, 0f), 0.42f, 0f, 7, red, orange);
            // side mirrors the wing outline. Both wings share a root edge on x = 0 from y -0.35 to
            // 0.12 and sweep out to x ±0.95 at y 0.78.
            foreach (float side in new[] { -1f, 1f })
            {
                b.Blade(new[] {
                    new Vector2(0f, -0.35f), new Vector2(0f, 0.12f), new Vector2(0.5f * side, 0.62f),
                    new Vector2(0.95f * side, 0.78f), new Vector2(0.62f * side, 0.05f)
                }, 0.2f, 0.05f, orange, red, 0.35f);
            }
            Sphere(b, new Vector3(0f, -0.2f, 0f), 0.3f, yellow, yellow);
            // This runs after every part is added, so the whole charm turns, core included. As in
            // Lobe, the return value is discarded and b itself is returned.
            b.Transform(Quaternion.Euler(0f, 90f, 0f), Vector3.one, Vector3.zero);
            return b;
        }

        // Void siphon: a fourteen-segment ring with three inward arms around a bright core
        public static MeshBuilder VoidSiphon()
        {
            var b = new MeshBuilder();
            int deep = b.AddColor(VoidDeep, 0.2f), glow = b.AddColor(Void, 0.6f);
            int ring = b.AddColor(new Color(0.5f, 1f, 0.75f), 1f);
            // Fourteen chords of a radius-0.75 circle close the ring. Each spans 2π/14, about
            // 25.7°, so each prism is about 0.33 long (1.5 × sin(π/14)). Consecutive prisms share
            // endpoints.
            for (int i = 0; i < 14; i++)
            {
                float a0 = i * Mathf.PI * 2f / 14f, a1 = (i + 1) * Mathf.PI * 2f / 14f;
                b.Prism(new Vector3(Mathf.Cos(a0) * 0.75f, Mathf.Sin(a0) * 0.75f, 0f),
                    new Vector3(Mathf.Cos(a1) * 0.75f, Mathf.Sin(a1) * 0.75f, 0f), 0.13f, 0.13f, 5, glow, deep);
            }
            // Three arms sit 120° apart. Each runs from radius 0.66, just inside the ring, to
            // (0.22, 0.2), about 0.30 from the centre and just outside the 0.20 core. The sideways
            // offset gives all three arms the same swirl instead of pointing straight at the core.
            for (int i = 0; i < 3; i++)
            {
                Quaternion r = Quaternion.Euler(0f, 0f, i * 120f);
                b.Prism(r * new Vector3(0f, 0.66f, 0f), r * new Vector3(0.22f, 0.2f, 0f), 0.12f, 0f, 4, ring, glow);
            }
            Sphere(b, Vector3.zero, 0.20f, ring, ring);
            return b;
        }

        // Starlight prism: a bipyramid of dispersed spectrum rays around a bright core
        public static MeshBuilder StarlightPrism()
        {
            // Eight rays leave the origin, all in the z = 0 plane. There is a vertical pair of
            // length 1, a horizontal pair of length 0.8, and four diagonals to (±0.42, ±0.42),
            // each about 0.59 long.
            var b = new MeshBuilder();
            int white = b.AddColor(new Color(1f, 1f, 1f), 0.8f), cyan = b.AddColor(Astral, 0.7f);
            int violet = b.AddColor(new Color(1f, 0.6f, 0.9f), 0.7f), gold = b.AddColor(new Color(1f, 0.9f, 0.5f), 0.8f);
            b.Prism(Vector3.zero, new Vector3(0f, 1f, 0f), 0.28f, 0f, 4, white, cyan);
            b.Prism(Vector3.zero, new Vector3(0f, -1f, 0f), 0.28f, 0f, 4, cyan, violet);
            b.Prism(Vector3.zero, new Vector3(0.8f, 0f, 0f), 0.25f, 0f, 4, white, gold);
            b.Prism(Vector3.zero, new Vector3(-0.8f, 0f, 0f), 0.25f, 0f, 4, violet, gold);
            foreach (float x in new[] { -1f, 1f }) foreach (float y in new[] { -1f, 1f })
                b.Prism(Vector3.zero, new Vector3(x * 0.42f, y * 0.42f, 0f), 0.18f, 0f, 4, gold, white);
            return b;
        }

        /// <summary>
        /// Tessellates a UV sphere with 8 longitude slices and 5 latitude bands: 40 quads of two
        /// triangles each, 80 triangles in all. Latitude runs from -π/2 to π/2 in steps of π/5, and
        /// longitude runs around Y in steps of π/4. Each corner is a unit point from OnSphere,
        /// scaled by radius and offset by center. Quads alternate color and alt in a checkerboard
        /// by (i + j) % 2, so passing the same index twice gives a plain sphere, as PhoenixEmber
        /// and VoidSiphon do.
        /// </summary>
        public static void Sphere(MeshBuilder b, Vector3 center, float radius, int color, int alt)
        {
            const int u = 8, v = 5;
            for (int i = 0; i < v; i++)
            {
                float v0 = Mathf.PI * i / v - Mathf.PI / 2f, v1 = Mathf.PI * (i + 1) / v - Mathf.PI / 2f;
                for (int j = 0; j < u; j++)
                {
                    float u0 = Mathf.PI * 2f * j / u, u1 = Mathf.PI * 2f * (j + 1) / u;
                    Vector3 p00 = OnSphere(u0, v0), p10 = OnSphere(u1, v0);
                    Vector3 p01 = OnSphere(u0, v1), p11 = OnSphere(u1, v1);
                    int c = (i + j) % 2 == 0 ? color : alt;
                    b.Triangle(center + p00 * radius, center + p01 * radius, center + p11 * radius, c);
                    b.Triangle(center + p00 * radius, center + p11 * radius, center + p10 * radius, c);
                }
            }
        }

        /// <summary>
        /// Returns the unit vector for longitude u about the Y axis and latitude v measured from
        /// the equator. v = -π/2 gives (0, -1, 0) for any u, and v = 0 with u = 0 gives (1, 0, 0).
        /// </summary>
        static Vector3 OnSphere(float u, float v) =>
            new Vector3(Mathf.Cos(v) * Mathf.Cos(u), Mathf.Sin(v), Mathf.Cos(v) * Mathf.Sin(u));
    }
}
