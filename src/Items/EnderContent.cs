using MuckAscendant.Bosses;
using UnityEngine;

namespace MuckAscendant.Items
{
    // Post-game items: Ender Bob's scales and fang, and the Abyssal Horn that calls him in
    // Endless Ascendant Mode. The horn is forged from Astral-tier materials, so the first one can
    // be made before Ender Bob has ever been met; the scales and the Wyrmfang only drop from him.
    public static class EnderContent
    {
        /// <summary>Tab constants are vanilla item names, as in AstralContent.</summary>
        private const string MaterialTab = "Coin";
        private const string WeaponTab = "Adamantite Sword";
        private const string AbyssColor = "<color=#1fb8a8>";

        public static InventoryItem EnderScale;
        public static InventoryItem AbyssalHorn;
        public static InventoryItem Wyrmfang;

        public static void Register(ItemManager manager)
        {
            // Create runs until it succeeds; EnderScale is made last, so it is set only when all
            // three exist.
            if (EnderScale == null) Create(manager);
            if (EnderScale == null) return;

            InventoryItem anvil = ItemRegistry.FindVanilla(manager, "Anvil");
            // A missing Astral or gem item leaves the horn uncraftable (see SetRecipe).
            ItemRegistry.SetRecipe(AbyssalHorn, anvil, 1,
                ItemRegistry.Need(AstralContent.AstralAlloy, 2), ItemRegistry.Need(AstralContent.VoidiumBar, 4),
                ItemRegistry.Need(BossGems.All[BossGems.Blue].Item, 1));

            ItemRegistry.Register(manager, EnderScale, null);
            ItemRegistry.Register(manager, AbyssalHorn, MaterialTab);
            // No recipe: the Wyrmfang only drops from Ender Bob.
            ItemRegistry.Register(manager, Wyrmfang, null);
        }

        private static void Create(ItemManager manager)
        {
            InventoryItem ruby = ItemRegistry.FindVanilla(manager, "Ruby");
            InventoryItem sword = ItemRegistry.FindVanilla(manager, WeaponTab);
            if (ruby == null || sword == null) return;

            Wyrmfang = AstralContent.Weapon(sword, "Wyrmfang", "Torn from Ender Bob's jaw. The tide still follows it.\n"
                + AbyssColor + "Right-click: Tidebreaker</color>\nThree waves fan out in front of you, through every enemy they meet.",
                Fang(), 240, 1.1f, 4f);
            AbyssalHorn = AstralContent.Trophy(ruby, "Abyssal Horn", "Its call carries under the sea.\n"
                + AbyssColor + "Right-click: blow</color>\nSummons Ender Bob. Endless Ascendant Mode only. Single use.",
                Horn());
            EnderScale = AstralContent.Trophy(ruby, "Ender's Scale", "Cold, and harder than anything that grows on the island.\nDropped by Ender Bob.",
                Scale());
        }

        // A teardrop scale facing the eye, with a glowing midrib.
        private static MeshBuilder Scale()
        {
            var b = new MeshBuilder();
            int face = b.AddColor(EnderBob.Abyss, 0.25f), rim = b.AddColor(new Color(0.04f, 0.3f, 0.32f));
            int rib = b.AddColor(EnderBob.AbyssLight, 0.9f);
            b.Blade(new Vector2[] {
                new Vector2(0f, 0.85f), new Vector2(0.45f, 0.5f), new Vector2(0.6f, 0f), new Vector2(0.45f, -0.45f),
                new Vector2(0f, -0.65f), new Vector2(-0.45f, -0.45f), new Vector2(-0.6f, 0f), new Vector2(-0.45f, 0.5f) },
                0.24f, 0.05f, face, rim, 0.5f);
            // On the +x face, which the turn below brings round to face the eye.
            b.Box(new Vector3(0.12f, 0.05f, 0f), new Vector3(0.05f, 1.05f, 0.09f), rib);
            return b.Transform(Quaternion.Euler(0f, 90f, 0f), Vector3.one, Vector3.zero);
        }

        // A curled horn in the xy plane: a wide bell on the left tapering up to a glowing point,
        // bound with two gold bands.
        private static MeshBuilder Horn()
        {
            var b = new MeshBuilder();
            int bone = b.AddColor(new Color(0.16f, 0.3f, 0.32f)), abyss = b.AddColor(EnderBob.Abyss, 0.3f);
            int tip = b.AddColor(EnderBob.AbyssLight, 1f), gold = b.AddColor(AstralModels.Gold, 0.1f);
            int mouth = b.AddColor(EnderBob.Fury, 0.6f);
            var path = new[] { new Vector3(-0.75f, -0.2f, 0f), new Vector3(-0.4f, -0.42f, 0f), new Vector3(0f, -0.45f, 0f),
                new Vector3(0.38f, -0.3f, 0f), new Vector3(0.62f, 0f, 0f), new Vector3(0.7f, 0.35f, 0f), new Vector3(0.62f, 0.66f, 0f) };
            var radius = new[] { 0.34f, 0.28f, 0.23f, 0.18f, 0.13f, 0.08f, 0f };
            for (int i = 0; i + 1 < path.Length; i++)
            {
                // The last segment is the point, in the glowing colour.
                b.Prism(path[i], path[i + 1], radius[i], radius[i + 1], 7, i == path.Length - 2 ? tip : bone, i == path.Length - 2 ? tip : abyss);
            }
            // The bell's opening: a glowing disc just inside its rim.
            b.Prism(path[0] + new Vector3(-0.02f, 0.01f, 0f), path[0] + new Vector3(0.04f, -0.025f, 0f), 0.3f, 0.3f, 7, mouth, -1);
            // Bands sit on the joints, a little wider than the horn there.
            b.Prism(Vector3.Lerp(path[1], path[2], 0.4f), Vector3.Lerp(path[1], path[2], 0.6f), 0.27f, 0.26f, 7, gold, -1);
            b.Prism(Vector3.Lerp(path[3], path[4], 0.3f), Vector3.Lerp(path[3], path[4], 0.5f), 0.18f, 0.17f, 7, gold, -1);
            return b;
        }

        // The Wyrmfang: an ivory tooth of a blade with a glowing abyss edge, serrated along its
        // back, on a dark grip with finned guard and a fury-red pommel stone.
        private static MeshBuilder Fang()
        {
            var b = new MeshBuilder();
            int grip = b.AddColor(new Color(0.08f, 0.16f, 0.18f)), abyss = b.AddColor(EnderBob.Abyss, 0.6f);
            int ivory = b.AddColor(new Color(0.9f, 0.92f, 0.84f), 0.05f), light = b.AddColor(EnderBob.AbyssLight, 1f);
            int fury = b.AddColor(EnderBob.Fury, 0.9f), gold = b.AddColor(AstralModels.Gold, 0.1f);
            b.Prism(new Vector3(0f, 0f, -0.75f), new Vector3(0f, 0f, 0.12f), 0.06f, 0.055f, 6, grip, abyss);
            AstralModels.Sphere(b, new Vector3(0f, 0f, -0.82f), 0.11f, fury, fury);
            b.Box(new Vector3(0f, 0f, 0.12f), new Vector3(0.16f, 0.18f, 0.1f), gold);
            // Fins swept back towards the grip on both sides of the blade.
            b.Blade(new Vector2[] { new Vector2(0.08f, 0.08f), new Vector2(0.2f, 0.1f), new Vector2(-0.05f, 0.42f), new Vector2(-0.1f, 0.3f) },
                0.1f, 0.03f, abyss, grip, 0.35f);
            b.Blade(new Vector2[] { new Vector2(0.08f, -0.08f), new Vector2(-0.1f, -0.3f), new Vector2(-0.05f, -0.42f), new Vector2(0.2f, -0.1f) },
                0.1f, 0.03f, abyss, grip, 0.35f);
            // The blade curves down towards its point, like a tooth.
            b.Blade(new Vector2[] {
                new Vector2(0.2f, -0.15f), new Vector2(0.2f, 0.17f), new Vector2(0.9f, 0.25f), new Vector2(1.6f, 0.22f),
                new Vector2(2.2f, 0.1f), new Vector2(2.7f, -0.16f), new Vector2(2.1f, -0.2f), new Vector2(1.3f, -0.22f) },
                0.14f, 0.02f, ivory, light, 0.3f);
            // Serrations along the back, shrinking towards the point.
            // Each base sits just inside the back edge at its z.
            var teeth = new[] { new Vector2(0.6f, 0.18f), new Vector2(1.0f, 0.22f), new Vector2(1.4f, 0.2f), new Vector2(1.8f, 0.15f) };
            for (int i = 0; i < teeth.Length; i++)
            {
                Vector3 root = new Vector3(0f, teeth[i].y, teeth[i].x);
                b.Prism(root, root + new Vector3(0f, 0.17f - i * 0.025f, 0.14f), 0.05f - i * 0.006f, 0f, 4, abyss, light);
            }
            return b;
        }
    }
}
