using UnityEngine;

namespace MuckAscendant.Items
{
    // The built-in models of the legendary tools, used when the model bundle has no prefab for
    // them, and the part colours a prefab's near-black or near-white materials are mapped to.
    // Like a prefab after LegendaryTools.FromPrefab, each model runs along z with the grip at -z
    // and the head at +z, and is built at its definition's length, since it is not rescaled.
    public static class FallbackModels
    {
        public static readonly Color Outline    = new Color(0.06f, 0.05f, 0.09f);
        public static readonly Color Wood       = new Color(0.50f, 0.32f, 0.17f);
        public static readonly Color Steel      = new Color(0.52f, 0.55f, 0.62f);
        public static readonly Color BladeSteel = new Color(0.86f, 0.89f, 0.95f);
        public static readonly Color Grip       = new Color(0.17f, 0.12f, 0.22f);
        public static readonly Color Gold       = new Color(0.96f, 0.74f, 0.26f);

        // Soulrender Katana, 3.3 long: a wrapped grip, a round guard and a gently curved blade
        // whose outline lies in the zy plane, edge towards +y.
        public static MeshBuilder Katana()
        {
            var b = new MeshBuilder();
            int grip = b.AddColor(Grip), wrap = b.AddColor(new Color(0.34f, 0.22f, 0.42f));
            int gold = b.AddColor(Gold, 0.1f), steel = b.AddColor(Steel), edge = b.AddColor(BladeSteel, 0.15f);
            b.Prism(new Vector3(0f, 0f, -1.0f), new Vector3(0f, 0f, -0.06f), 0.065f, 0.07f, 6, grip, wrap);
            b.Box(new Vector3(0f, 0f, -1.02f), new Vector3(0.16f, 0.17f, 0.07f), gold);
            // The guard is a short eight-sided disc across the blade root.
            b.Prism(new Vector3(0f, 0f, -0.07f), new Vector3(0f, 0f, -0.01f), 0.2f, 0.2f, 8, gold, steel);
            b.Box(new Vector3(0f, 0f, 0.04f), new Vector3(0.08f, 0.17f, 0.1f), gold);
            // Edge points first, running out to the tip at z 2.3, then the spine back to the
            // guard; the tip bends towards -y.
            b.Blade(new Vector2[] {
                new Vector2(0.02f, 0.075f), new Vector2(0.7f, 0.085f), new Vector2(1.4f, 0.07f),
                new Vector2(1.95f, 0.035f), new Vector2(2.3f, -0.06f), new Vector2(2.1f, -0.085f),
                new Vector2(1.4f, -0.065f), new Vector2(0.7f, -0.065f), new Vector2(0.02f, -0.065f) },
                0.07f, 0.012f, steel, edge, 0.4f);
            return b;
        }

        // Titan Cleaver Axe, 2 long: a wooden haft with a fan-shaped bit towards +y and a spike
        // on the back.
        public static MeshBuilder Axe()
        {
            var b = new MeshBuilder();
            int wood = b.AddColor(Wood), dark = b.AddColor(new Color(0.36f, 0.22f, 0.12f)), gold = b.AddColor(Gold, 0.1f);
            int steel = b.AddColor(Steel), edge = b.AddColor(BladeSteel, 0.15f);
            b.Prism(new Vector3(0f, 0f, -0.95f), new Vector3(0f, 0f, 1.0f), 0.065f, 0.06f, 6, wood, dark);
            b.Prism(new Vector3(0f, 0f, -0.95f), new Vector3(0f, 0f, -1.0f), 0.09f, 0.07f, 6, steel, -1);
            b.Box(new Vector3(0f, 0f, -0.6f), new Vector3(0.15f, 0.15f, 0.12f), gold);
            b.Box(new Vector3(0f, 0f, 0.5f), new Vector3(0.14f, 0.14f, 0.06f), gold);
            // The eye that holds the head on the haft.
            b.Box(new Vector3(0f, 0f, 0.8f), new Vector3(0.16f, 0.22f, 0.34f), steel);
            b.Blade(new Vector2[] {
                new Vector2(0.7f, 0.08f), new Vector2(0.92f, 0.08f), new Vector2(1.2f, 0.48f),
                new Vector2(1.12f, 0.68f), new Vector2(0.82f, 0.74f), new Vector2(0.52f, 0.68f),
                new Vector2(0.44f, 0.48f) }, 0.13f, 0.015f, steel, edge, 0.28f);
            b.Prism(new Vector3(0f, -0.08f, 0.8f), new Vector3(0f, -0.4f, 0.86f), 0.08f, 0f, 4, steel, edge);
            return b;
        }

        // Starbreaker Pickaxe, 1.8 long: its head spreads along x, so it reads from above (the
        // top view LegendaryTools picks for a tool without roll).
        public static MeshBuilder Pickaxe()
        {
            var b = new MeshBuilder();
            int wood = b.AddColor(Wood), dark = b.AddColor(new Color(0.36f, 0.22f, 0.12f)), gold = b.AddColor(Gold, 0.1f);
            int steel = b.AddColor(Steel), edge = b.AddColor(BladeSteel, 0.2f);
            b.Prism(new Vector3(0f, 0f, -0.9f), new Vector3(0f, 0f, 0.72f), 0.06f, 0.055f, 6, wood, dark);
            b.Box(new Vector3(0f, 0f, 0.5f), new Vector3(0.13f, 0.13f, 0.06f), gold);
            b.Box(new Vector3(0f, 0f, 0.76f), new Vector3(0.24f, 0.18f, 0.2f), steel);
            // Each prong bends back towards the grip in two pieces: a thick arm, then the point.
            foreach (float side in new[] { -1f, 1f })
            {
                b.Prism(new Vector3(0.1f * side, 0f, 0.77f), new Vector3(0.48f * side, 0f, 0.84f), 0.085f, 0.065f, 6, steel, -1);
                b.Prism(new Vector3(0.48f * side, 0f, 0.84f), new Vector3(0.82f * side, 0f, 0.6f), 0.065f, 0f, 6, edge, steel);
            }
            b.Prism(new Vector3(0f, 0f, 0.84f), new Vector3(0f, 0f, 0.9f), 0.07f, 0.05f, 6, gold, -1);
            return b;
        }
    }
}
