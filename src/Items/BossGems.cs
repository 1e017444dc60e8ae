/*
 * Adds three boss-drop gems by cloning the game's Ruby item and overriding its name, description,
 * material and icon for each entry of All. Register finds the Ruby, builds each gem once, caches
 * it on its definition, and registers it with the manager. CreateGem does the cloning, and
 * TintMaterial gives each clone its own tinted copy of the Ruby's material.
 */
using UnityEngine;

namespace MuckAscendant.Items
{
    // Boss drops: three tinted copies of the vanilla Ruby, each with its own name, description,
    // material and icon.

    public sealed class BossGemDef
    {
        public string Name;
        public string Description;
        public Color Tint;
        public InventoryItem Item;
    }

    public static class BossGems
    {
        /// <summary>
        /// These are indexes into All and match its order: Crimson Core is red, Frost Soul Crystal
        /// is blue, and Infernal Essence is orange.
        /// </summary>
        public const int Red = 0, Blue = 1, Orange = 2;

        public static void Register(ItemManager manager)
        {
            InventoryItem ruby = ItemRegistry.FindVanilla(manager, "Ruby");
            // Without a Ruby to copy, no gem is created or registered.
            if (ruby == null)
            {
                return;
            }
            foreach (BossGemDef def in All)
            {
                // Caching on the definition means a later Register call reuses the earlier clone
                // instead of instantiating another.
                if (def.Item == null) def.Item = CreateGem(ruby, def.Name, def.Description, def.Tint);
                ItemRegistry.Register(manager, def.Item, null, null);
            }
        }

        public static readonly BossGemDef[] All =
        {
            new BossGemDef
            {
                Name = "Crimson Core",
                Description = "The still-beating molten heart torn from the Ancient Colossus.",
                Tint = new Color(0.95f, 0.10f, 0.10f)
            },
            new BossGemDef
            {
                Name = "Frost Soul Crystal",
                Description = "The eternal frozen essence of the Frost Warden.",
                Tint = new Color(0.15f, 0.45f, 1.00f)
            },
            new BossGemDef
            {
                Name = "Infernal Essence",
                Description = "An unquenchable ember core left behind by the Inferno Lord.",
                Tint = new Color(1.00f, 0.55f, 0.05f)
            }
        };

        public static InventoryItem CreateGem(InventoryItem ruby, string name, string description, Color tint)
        {
            // Instantiate makes a copy of the Ruby, so the changes below leave the vanilla item
            // itself unchanged.
            InventoryItem item = ItemRegistry.Keep(UnityEngine.Object.Instantiate(ruby));
            item.name = name;
            item.description = description;
            item.material = TintMaterial(ruby.material, name, tint);
            // The icon colors come from the tint: light is 55% of the way to white, and deep is
            // the tint scaled by 0.45. For red (0.95, 0.10, 0.10), light is about (0.98, 0.60,
            // 0.60) and deep is about (0.43, 0.05, 0.05).
            item.sprite = IconFactory.Render(name, AstralModels.Shard(tint, Color.Lerp(tint, Color.white, 0.55f), tint * 0.45f),
                Quaternion.Euler(-8f, 14f, 0f), 0f, FallbackModels.Outline);
            item.craftable = false;
            item.requirements = new InventoryItem.CraftRequirement[0];
            item.rarity = InventoryItem.ItemRarity.Rare;
            return item;
        }

        static Material TintMaterial(Material source, string name, Color tint)
        {
            // Copying the source keeps the Ruby's shader and settings. The Standard shader is used
            // only when the Ruby has no material.
            Material m = source == null ? new Material(Shader.Find("Standard")) : new Material(source);
            m.name = name;

            // Set only what the shader actually supports.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", null);
            // With the main texture cleared just above, _Color alone decides the surface color.
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (m.HasProperty("_EmissionColor"))
            {
                // The Standard shader applies _EmissionColor only with this keyword enabled.
                // Emission is the tint at 45%.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", tint * 0.45f);
            }
            return ItemRegistry.Keep(m);
        }
    }
}
