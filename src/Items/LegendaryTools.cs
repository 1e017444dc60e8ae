using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Items
{
    /// <summary>
    /// The legendary tool/weapon definitions and how they are registered
    /// and built.
    /// </summary>
    public sealed class LegendaryToolDef
    {
        /// <summary>
        /// Name of the matching prefab in the asset bundle; a missing one
        /// means the builtin fallback model is used instead.
        /// </summary>
        public string PrefabName;

        /// <summary>
        /// Vanilla item that is copied as the base of this item.
        /// </summary>
        public string BaseItem;

        /// <summary>
        /// Name of the item whose crafting tab this item joins,
        /// see ItemRegistry.Register().
        /// </summary>
        public string TabAnchor;

        /// <summary>
        /// Display name in-game.
        /// </summary>
        public string Name;

        /// <summary>
        /// Display description in-game.
        /// </summary>
        public string Description;

        /// <summary>
        /// Attack damage.
        /// </summary>
        public int AttackDamage;

        /// <summary>
        /// Resource damage.
        /// </summary>
        public int ResourceDamage;

        /// <summary>
        /// Attack speed.
        /// </summary>
        public float AttackSpeed;

        /// <summary>
        /// Attack range.
        /// </summary>
        public float AttackRange;

        /// <summary>
        /// Sharpness.
        /// </summary>
        public float Sharpness;

        /// <summary>
        /// Gives the item the highest tier among all items.
        /// </summary>
        public bool MaxTier;

        /// <summary>
        /// Rotation when held in hand.
        /// </summary>
        public Vector3 HoldRotation;

        /// <summary>
        /// Roll around the Z axis applied to the prefab model; zero picks
        /// the top view for the icon.
        /// </summary>
        public float RollZ;

        /// <summary>
        /// Length of the prefab model along its longest axis.
        /// </summary>
        public float Length;

        /// <summary>
        /// Optional - multiplier of the model thickness.
        /// </summary>
        public float Thickness = 1f;

        /// <summary>
        /// Builtin fallback model used when the asset bundle has no prefab.
        /// </summary>
        public System.Func<MeshBuilder> FallbackModel;

        /// <summary>
        /// Index into BossGems.All of the gem the recipe needs.
        /// 0 = Pickaxe, 1 = Katana, 2 = Axe.
        /// </summary>
        public int GemIndex;

        /// <summary>
        /// Set once by LegendaryTools.Build. Because Register skips building when this is non-null,
        /// another InitAllItems reuses the same instance.
        /// </summary>
        public InventoryItem Item;
    }

    /// <summary>
    /// Three legendary melee tools/weapons: A Katana, an Axe and a
    /// Pickaxe, crafted at the anvil.
    ///
    /// Each is built from a prefab in the asset bundle with all its
    /// sub-meshes and part colours, or from a builtin fallback model.
    /// </summary>
    public static class LegendaryTools
    {
        /// <summary>
        /// This is looked up as a vanilla item name and must equal the "Anvil" returned by
        /// CraftingUI's StationOf.
        /// </summary>
        const string Station = "Anvil";
        /// <summary>
        /// Each recipe costs 10 Ruby, 25 Dark Oak Wood and 1 gem, and yields one tool.
        /// </summary>
        const int RubyCost = 10;
        const int WoodCost = 25;

        /// <summary>
        /// Highest tier among the registered items, so a crafted
        /// legendary can never lag behind anything vanilla.
        /// </summary>
        public static int HighestTier(ItemManager manager)
        {
            // Starting at 0 ignores negative tiers. Custom items already in allItems count too.
            int highest = 0;

            foreach (var item in manager.allItems.Values)
            {
                if (item != null && item.tier > highest)
                {
                    highest = item.tier;
                }
            }

            return highest;
        }

        /// <summary>
        /// Builds every legendary not built yet and registers it under
        /// its own save key.
        /// </summary>
        public static void Register(ItemManager manager)
        {
            foreach (var def in All)
            {
                // A failed build leaves Item null. That tool is skipped for registration and
                // retried on the next call.
                if (def.Item == null)
                {
                    Log.Guard("Building '" + def.Name + "'", delegate { Build(manager, def); });
                }

                if (def.Item != null)
                {
                    ItemRegistry.Register(manager, def.Item, def.TabAnchor);
                }
            }
        }

        /// <summary>
        /// Anvil recipes go on once every gem exists, so a gem can be an
        /// ingredient regardless of module order.
        /// </summary>
        public static void RegisterRecipes(ItemManager manager)
        {
            var ruby = ItemRegistry.FindVanilla(manager, "Ruby");
            var wood = ItemRegistry.FindVanilla(manager, "Dark Oak Wood");
            var station = ItemRegistry.FindVanilla(manager, Station);

            foreach (var def in All)
            {
                if (def.Item == null)
                {
                    continue;
                }

                // If Ruby, the wood or the gem item is missing, its Need row carries a null item.
                // SetRecipe then makes the tool uncraftable. This has to run after the gems'
                // module has set BossGems.All[..].Item.
                ItemRegistry.SetRecipe(def.Item, station, 1,
                    ItemRegistry.Need(ruby, RubyCost),
                    ItemRegistry.Need(wood, WoodCost),
                    ItemRegistry.Need(BossGems.All[def.GemIndex].Item, 1));
            }
        }

        static void Build(ItemManager manager, LegendaryToolDef def)
        {
            var baseItem = ItemRegistry.FindVanilla(manager, def.BaseItem);

            if (baseItem == null)
            {
                // Never hand a clone of the wrong item to the player.
                return;
            }

            var model = BuildModel(def);

            // The base item's own shader, falling back to Standard.
            var shader = baseItem.material != null ? baseItem.material.shader : Shader.Find("Standard");

            // Working on a clone leaves the vanilla base item untouched. Keep stops the clone
            // being unloaded with a scene.
            var item = ItemRegistry.Keep(Object.Instantiate(baseItem));
            // The name must be set before ItemRegistry.Register, which derives the save key from
            // it. For example, "Soulrender Katana" becomes "ascendant:soulrender_katana".
            item.name = def.Name;
            item.description = def.Description;

            // The model is already sized, so no extra scale or offset.
            item.scale = 1f;
            item.positionOffset = Vector3.zero;
            item.rotationOffset = def.HoldRotation;

            // Prefab behaviour belongs to the copied item.
            item.prefab = null;

            item.attackDamage = def.AttackDamage;
            item.resourceDamage = def.ResourceDamage;
            item.attackSpeed = def.AttackSpeed;
            item.attackRange = def.AttackRange;
            item.sharpness = def.Sharpness;
            item.swingFx = true;

            item.rarity = InventoryItem.ItemRarity.Legendary;

            if (def.MaxTier)
            {
                // Only MaxTier tools change tier. The Katana keeps the tier copied from its base
                // item.
                item.tier = HighestTier(manager);
            }

            item.mesh = model.ToMesh(def.PrefabName + "_combined");
            item.material = model.ToMaterial(def.PrefabName, shader, 0.4f);
            // RollZ == 0 selects the top view. Of the three tools, only the Pickaxe has RollZ 0.
            item.sprite = IconFactory.RenderWeapon(def.Name, model, def.RollZ == 0f ? IconFactory.TopView : IconFactory.WeaponView, FallbackModels.Outline);

            def.Item = item;
        }

        static MeshBuilder BuildModel(LegendaryToolDef def)
        {
            var prefab = BundleLoader.GetPrefab(def.PrefabName);

            if (prefab != null)
            {
                var model = FromPrefab(prefab, def);

                // A prefab with no readable triangles gives null, which falls through to the
                // fallback model.
                if (model != null)
                {
                    return model;
                }
            }

            Log.Warn("'" + def.Name + "' uses its built-in fallback model.");
            return def.FallbackModel();
        }

        /// <summary>
        /// Replays the prefab's original meshes with every sub-mesh in
        /// the colour of its material, see PartColor().
        ///
        /// The model is then rolled upright and scaled so its longest
        /// axis has the definition's length; the other axes are scaled
        /// the same, times the thickness.
        /// </summary>
        static MeshBuilder FromPrefab(GameObject prefab, LegendaryToolDef def)
        {
            var builder = new MeshBuilder();
            // Multiplying by the root's inverse puts every child relative to the prefab root, so
            // the prefab's own placement has no effect on the model.
            Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;

            // Passing true includes inactive children.
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                var renderer = filter.GetComponent<MeshRenderer>();

                if (mesh == null || renderer == null)
                {
                    continue;
                }

                if (!mesh.isReadable)
                {
                    Log.Error("Mesh '" + mesh.name + "' in the bundle is not readable (enable Read/Write in Unity).");
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;

                for (int part = 0; part < mesh.subMeshCount; part++)
                {
                    // When there are more sub-meshes than materials, the extra sub-meshes reuse
                    // the last material. Each part adds its own palette entry even if the colour
                    // repeats.
                    Material material = materials.Length > 0 ? materials[Mathf.Min(part, materials.Length - 1)] : null;

                    builder.Append(mesh, part, toRoot * filter.transform.localToWorldMatrix, builder.AddColor(PartColor(material)));
                }
            }

            if (builder.TriangleCount == 0)
            {
                return null;
            }

            // Rolled so the tool stands the way the game holds it.
            builder.Transform(Quaternion.Euler(0f, 0f, def.RollZ) * Quaternion.Euler(90f, 0f, 0f), Vector3.one, Vector3.zero);

            Vector3 size = builder.Bounds.size;
            float longest = Mathf.Max(size.x, size.y, size.z);
            // Example for the Katana: a longest extent of 1.1 gives factor 3.3 / 1.1 = 3. The
            // other axes are scaled by 3 × 1.5 = 4.5. A near-zero extent keeps scale 1 instead of
            // dividing by it.
            float factor = longest > 1e-05f ? def.Length / longest : 1f;
            Vector3 scale = Vector3.one * (factor * def.Thickness);

            // On ties, x wins over y and y wins over z. Only the longest axis drops the Thickness
            // multiplier.
            if (size.x >= size.y && size.x >= size.z)
            {
                scale.x = factor;
            }
            else if (size.y >= size.z)
            {
                scale.y = factor;
            }
            else
            {
                scale.z = factor;
            }

            return builder.Transform(Quaternion.identity, scale, Vector3.zero);
        }

        /// <summary>
        /// Colour of a model part: the material's own colour, unless it
        /// is near black or near white - then a palette colour is picked
        /// from the material's name.
        /// </summary>
        static Color PartColor(Material material)
        {
            Color color = material != null && material.HasProperty("_Color") ? material.color : Color.white;

            // The dark test uses a weighted brightness, so a dark blue part counts as dark sooner
            // than a dark green one. The white test needs all three channels above 0.95.
            bool dark = 0.299f * color.r + 0.587f * color.g + 0.114f * color.b < 0.08f;
            bool white = color.r > 0.95f && color.g > 0.95f && color.b > 0.95f;

            if (!dark && !white)
            {
                // Alpha is forced to 1 because the palette texels are always opaque.
                return new Color(color.r, color.g, color.b, 1f);
            }

            // The checks are ordered, so a name like "steel_blade" matches steel first and
            // "wood_grip" matches wood. A null material falls through to Steel.
            string name = material != null ? material.name.ToLowerInvariant() : "";

            if (name.Contains("wood"))
            {
                return FallbackModels.Wood;
            }

            if (name.Contains("steel"))
            {
                return FallbackModels.Steel;
            }

            if (name.Contains("blade"))
            {
                return FallbackModels.BladeSteel;
            }

            if (name.Contains("grip") || name.Contains("handle"))
            {
                return FallbackModels.Grip;
            }

            if (name.Contains("gold"))
            {
                return FallbackModels.Gold;
            }

            return FallbackModels.Steel;
        }

        public static readonly LegendaryToolDef Katana = new LegendaryToolDef
        {
            PrefabName = "katana",
            BaseItem = "Adamantite Sword",
            TabAnchor = "Adamantite Sword",
            Name = "Soulrender Katana",
            Description = "Forged from star-tempered steel. Cleaves through mortal flesh with devastating precision.",
            AttackDamage = 150,
            ResourceDamage = 450,
            AttackSpeed = 1f,
            AttackRange = 6f,
            Sharpness = 100f,
            HoldRotation = new Vector3(0f, 7f, 75f),
            RollZ = 90f,
            Length = 3.3f,
            Thickness = 1.5f,
            FallbackModel = FallbackModels.Katana,
            GemIndex = BossGems.Blue
        };

        public static readonly LegendaryToolDef Axe = new LegendaryToolDef
        {
            PrefabName = "axe",
            BaseItem = "Adamantite Axe",
            TabAnchor = "Adamantite Axe",
            Name = "Titan Cleaver Axe",
            Description = "A razor-edged heavy war axe that fells ancient trees and shatters armor in a single swing.",
            AttackDamage = 120,
            ResourceDamage = 100,
            AttackSpeed = 1f,
            AttackRange = 0f,
            Sharpness = 0.8f,
            MaxTier = true,
            HoldRotation = new Vector3(0f, 7f, 75f),
            RollZ = 90f,
            Length = 2f,
            FallbackModel = FallbackModels.Axe,
            GemIndex = BossGems.Orange
        };

        public static readonly LegendaryToolDef Pickaxe = new LegendaryToolDef
        {
            PrefabName = "pickaxe",
            BaseItem = "Adamantite Pickaxe",
            TabAnchor = "Adamantite Pickaxe",
            Name = "Starbreaker Pickaxe",
            Description = "Reinforced with cosmic alloy. Pierces Obamium and Astral Crystals effortlessly.",
            AttackDamage = 120,
            ResourceDamage = 100,
            AttackSpeed = 0.8f,
            AttackRange = 0f,
            Sharpness = 0.2f,
            MaxTier = true,
            HoldRotation = Vector3.zero,
            RollZ = 0f,
            Length = 1.8f,
            FallbackModel = FallbackModels.Pickaxe,
            GemIndex = BossGems.Red
        };

        public static readonly LegendaryToolDef[] All = { Katana, Axe, Pickaxe };
    }
}
