/*
 * Builds the Astral items by cloning vanilla items found with ItemRegistry.FindVanilla, then
 * replacing their names, meshes, icons and stats. Register calls Create on its first call, then
 * attaches anvil recipes and registers each item with a tab name. The static item fields and the
 * Item slot of each Armor entry are shared state that Create fills and Register reads. If Create
 * stops early, AstralCrystal stays null and Register returns without touching recipes. Recipes
 * also read PhasiumSet.Bar and BossGems.All entries when Register runs.
 */
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.Items
{
    // Starlight materials, the Astral armor (with a full set bonus) and the
    // Astral weapons/tools.
    // 2 Astral Bar + 1 Voidium Bar + 1 Phasium bar make 1 Astral Alloy at the
    // anvil, which forges the armor and most of the gear below.
    public static class AstralContent
    {
        /// <summary>
        /// These four constants hold vanilla item names and are passed as the third argument of
        /// ItemRegistry.Register. WeaponTab and ToolTab also serve as FindVanilla lookup names for
        /// the sword template and the axe ingredient.
        /// </summary>
        private const string MaterialTab = "Coin";
        private const string ArmorTab = "Obamium Helmet";
        private const string WeaponTab = "Adamantite Sword";
        private const string ToolTab = "Adamantite Axe";
        /// <summary>
        /// Opening rich-text colour tags; every use in a description closes them with
        /// &lt;/color&gt;.
        /// </summary>
        private const string AbilityColor = "<color=#00648c>";
        private const string VoidColor = "<color=#7a1fb8>";

        /// <summary>
        /// Starts with a newline because CreateArmor passes it to PhasiumSet.CreateSetText for
        /// every armor piece.
        /// </summary>
        private const string SetBonusText = "\n<color=#00648c>Full set - Astral Aegis</color>\n"
            + "Taking a hit releases a shield burst that absorbs damage and blasts nearby enemies.\n"
            + "Critical hits heal you and grant a burst of speed.";

        /// <summary>
        /// All of these stay null until Create gets past its template check; AstralCrystal doubles
        /// as the created flag.
        /// </summary>
        public static InventoryItem AstralCrystal;
        public static InventoryItem AstralBar;
        public static InventoryItem VoidiumShard;
        public static InventoryItem VoidiumBar;
        public static InventoryItem AstralAlloy;
        public static InventoryItem Cleaver;
        public static InventoryItem Scepter;
        public static InventoryItem EclipseBlade;
        public static InventoryItem OmniTool;
        public static InventoryItem ShadowEssence;
        public static InventoryItem VoidHeart;
        public static InventoryItem VoidSigil;

        public static void Register(ItemManager manager)
        {
            // The first null check runs Create once; the second returns if Create bailed out, so
            // no recipe is built from null items.
            if (AstralCrystal == null) Create(manager);
            if (AstralCrystal == null) return;

            InventoryItem anvil = ItemRegistry.FindVanilla(manager, "Anvil");
            InventoryItem darkWood = ItemRegistry.FindVanilla(manager, "Dark Oak Wood");
            InventoryItem axe = ItemRegistry.FindVanilla(manager, ToolTab);
            InventoryItem pickaxe = ItemRegistry.FindVanilla(manager, "Adamantite Pickaxe");
            // The three boss gem items are picked from BossGems.All by colour index.
            InventoryItem crimsonCore = BossGems.All[BossGems.Red].Item;
            InventoryItem frostCrystal = BossGems.All[BossGems.Blue].Item;
            InventoryItem infernalEssence = BossGems.All[BossGems.Orange].Item;

            ItemRegistry.SetRecipe(AstralAlloy, anvil, 1,
                Need(AstralBar, 2), Need(VoidiumBar, 1), Need(PhasiumSet.Bar, 1));
            // Each piece costs its Cost in Astral Alloy. A full set is 4 + 7 + 6 + 3 = 20 alloy,
            // which is 40 Astral Bar, 20 Voidium Bar and 20 Phasium bar.
            foreach (ArmorPieceDef piece in Armor)
                ItemRegistry.SetRecipe(piece.Item, anvil, 1, Need(AstralAlloy, piece.Cost));
            // EclipseBlade is the one weapon with no recipe here; it is only registered below.
            ItemRegistry.SetRecipe(Cleaver, anvil, 1, Need(AstralAlloy, 6), Need(crimsonCore, 1), Need(darkWood, 20));
            ItemRegistry.SetRecipe(Scepter, anvil, 1, Need(AstralAlloy, 5), Need(VoidiumBar, 3), Need(frostCrystal, 1), Need(infernalEssence, 1));
            ItemRegistry.SetRecipe(OmniTool, anvil, 1, Need(AstralAlloy, 5), Need(axe, 1), Need(pickaxe, 1));
            ItemRegistry.SetRecipe(VoidSigil, anvil, 1, Need(VoidiumBar, 3), Need(ShadowEssence, 1), Need(PhasiumSet.Bar, 5));

            // Raw crystals, shards and bars are registered with a null tab, while alloy and sigil
            // use MaterialTab.
            ItemRegistry.Register(manager, AstralCrystal, null);
            ItemRegistry.Register(manager, AstralBar, null);
            ItemRegistry.Register(manager, VoidiumShard, null);
            ItemRegistry.Register(manager, VoidiumBar, null);
            ItemRegistry.Register(manager, AstralAlloy, MaterialTab);
            foreach (ArmorPieceDef piece in Armor)
                ItemRegistry.Register(manager, piece.Item, ArmorTab);
            ItemRegistry.Register(manager, Cleaver, WeaponTab);
            ItemRegistry.Register(manager, Scepter, WeaponTab);
            // Registered with a null tab, like the other items that have no recipe in this class.
            ItemRegistry.Register(manager, EclipseBlade, null);
            ItemRegistry.Register(manager, OmniTool, ToolTab);
            ItemRegistry.Register(manager, ShadowEssence, null);
            ItemRegistry.Register(manager, VoidHeart, null);
            ItemRegistry.Register(manager, VoidSigil, MaterialTab);
        }

        /// <summary>
        /// Shorthand that keeps the recipe lines in Register compact.
        /// </summary>
        private static InventoryItem.CraftRequirement Need(InventoryItem item, int amount)
        {
            return ItemRegistry.Need(item, amount);
        }

        /// <summary>
        /// Creates every item from five vanilla templates. If any template is missing it returns
        /// before assigning a field, which leaves Register with nothing to do.
        /// </summary>
        private static void Create(ItemManager manager)
        {
            InventoryItem oreItem = ItemRegistry.FindVanilla(manager, "Obamium Ore");
            InventoryItem ingotItem = ItemRegistry.FindVanilla(manager, "Obamium bar");
            InventoryItem weaponItem = ItemRegistry.FindVanilla(manager, WeaponTab);
            InventoryItem adamantitePickaxe = ItemRegistry.FindVanilla(manager, "Adamantite Pickaxe");
            InventoryItem ruby = ItemRegistry.FindVanilla(manager, "Ruby");
            if (oreItem == null || ingotItem == null || weaponItem == null
                || adamantitePickaxe == null || ruby == null) return;

            // The bar is created before the crystal because Smelts needs the finished result item.
            // AstralCrystal, the created flag, is set only after its bar exists.
            AstralBar = Material(ingotItem, "Astral Bar", "Starlight, hammered flat.",
                AstralModels.Ingot(AstralModels.Astral, AstralModels.AstralDeep, AstralModels.AstralLight));
            AstralCrystal = Material(oreItem, "Astral Crystal", "Fell from the sky on a late day. Still humming.\nSmelt it in a furnace.",
                AstralModels.Crystal(AstralModels.Astral, AstralModels.AstralLight, AstralModels.AstralDeep));
            // Astral Crystal smelts in 10 seconds, while Voidium Shard below takes 14.
            Smelts(AstralCrystal, AstralBar, 10f);

            VoidiumBar = Material(ingotItem, "Voidium Bar", "Heavier on the inside than on the outside.",
                AstralModels.Ingot(AstralModels.Void, AstralModels.VoidDeep, AstralModels.VoidLight));
            VoidiumShard = Material(oreItem, "Voidium Shard", "A splinter of nothing, left behind by powerful enemies.\nSmelt it in a furnace.",
                AstralModels.Shard(AstralModels.Void, AstralModels.VoidLight, AstralModels.VoidDeep));
            Smelts(VoidiumShard, VoidiumBar, 14f);

            // The alloy gets no Smelts call; it comes only from the anvil recipe set in Register.
            AstralAlloy = Material(ingotItem, "Astral Alloy", "Star, void and Phasium in one bar. Legendary gear starts here.",
                AstralModels.Ingot(AstralModels.Pearl, new Color(0.46f, 0.4f, 0.72f), AstralModels.Gold));

            // CreateArmor returns null when a piece's base helmet, chestplate, pants or boots is
            // not found, so piece.Item can be null.
            foreach (ArmorPieceDef piece in Armor) piece.Item = CreateArmor(manager, piece);
            // Arguments after the model are damage, attack speed and range, here 180, 0.95 and 4.
            Cleaver = Weapon(weaponItem, "Astral Cleaver", "Cuts the air itself.\n" + AbilityColor + "Right-click: Energy Wave</color>\nA wide wave that passes through every enemy in front of you.",
                AstralModels.Cleaver(), 180, 0.95f, 4f);
            Scepter = Weapon(weaponItem, "Voidstorm Scepter", "Attacks fire piercing void bolts.\n" + VoidColor + "Right-click: Chain Lightning</color>\nAn orb that bursts into lightning, jumping between up to 6 enemies.",
                AstralModels.Scepter(), 110, 1.15f, 0f);
            // Turns off the swing effect that Weapon switches on for every weapon.
            Scepter.swingFx = false;
            EclipseBlade = Weapon(weaponItem, "Eclipse Blade", "Torn from the Void Sovereign.\n" + VoidColor + "Right-click: Rift Dash</color>\nDash through enemies, cutting them all. You cannot be hurt while dashing.",
                AstralModels.EclipseBlade(), 210, 1.3f, 3f);
            EclipseBlade.craftable = false;

            // Cloned from the pickaxe and then typed as an Axe, with the tier from
            // LegendaryTools.HighestTier and resource damage 130. It borrows the sword's rotation
            // offset.
            OmniTool = Weapon(adamantitePickaxe, "Astral Omni-Tool", "Axe, pickaxe and everything in between.\nHarvests every ore and every tree at full speed.",
                AstralModels.OmniTool(), 90, 1.15f, 1f);
            OmniTool.type = InventoryItem.ItemType.Axe;
            OmniTool.tier = LegendaryTools.HighestTier(manager);
            OmniTool.resourceDamage = 130;
            OmniTool.rotationOffset = weaponItem.rotationOffset;

            // Trophies are cloned from the Ruby and go through Material, so they stack like
            // materials but get their own icon angle.
            ShadowEssence = Trophy(ruby, "Shadow Essence", "It moves when you are not looking.\nDropped by the Shadow Assassin.",
                AstralModels.ShadowEssence());
            VoidHeart = Trophy(ruby, "Void Heart", "It still beats.\n" + VoidColor + "Right-click: consume</color>\nChoose one of three legendary charms.",
                AstralModels.VoidHeart());
            VoidSigil = Trophy(ruby, "Void Sigil", "Something is looking back through it.\n" + VoidColor + "Right-click: break the seal</color>\nSummons the Void Sovereign. Single use.",
                AstralModels.VoidSigil());
        }

        /// <summary>
        /// Object.Instantiate copies the source, and the copy then drops the prefab, build, smelt
        /// and craft settings it would otherwise inherit. Requirements become an empty array until
        /// SetRecipe supplies them, and rarity is forced to Legendary.
        /// </summary>
        private static InventoryItem Clone(InventoryItem source, string name, string description)
        {
            InventoryItem clone = ItemRegistry.Keep(Object.Instantiate(source));
            clone.name = name;
            clone.description = description;
            clone.prefab = null;
            clone.buildable = false;
            clone.processable = false;
            clone.processedItem = null;
            clone.craftable = false;
            clone.requirements = new InventoryItem.CraftRequirement[0];
            clone.rarity = InventoryItem.ItemRarity.Legendary;
            return clone;
        }

        /// <summary>
        /// Mesh and material are named from item.name, so this must run after Clone has set the new
        /// name. The material always uses the Standard shader.
        /// </summary>
        private static void ApplyModel(InventoryItem item, MeshBuilder model, float gloss)
        {
            item.mesh = model.ToMesh(item.name);
            item.material = model.ToMaterial(item.name, Shader.Find("Standard"), gloss);
        }

        /// <summary>
        /// Materials stack to 69, render at scale 1 with gloss 0.55, and get an icon from
        /// IconFactory.ObjectView.
        /// </summary>
        private static InventoryItem Material(InventoryItem source, string name, string description,
                                              MeshBuilder model)
        {
            InventoryItem item = Clone(source, name, description);
            item.scale = 1f;
            item.type = InventoryItem.ItemType.Material;
            item.max = 69;
            ApplyModel(item, model, 0.55f);
            item.sprite = IconFactory.Render(name, model, IconFactory.ObjectView, 0f, FallbackModels.Outline);
            return item;
        }

        /// <summary>
        /// Overwrites the icon Material rendered with one tilted by -8 and 14 degrees, and marks
        /// the item important.
        /// </summary>
        internal static InventoryItem Trophy(InventoryItem source, string name, string description,
                                             MeshBuilder model)
        {
            InventoryItem item = Material(source, name, description, model);
            item.sprite = IconFactory.Render(name, model, Quaternion.Euler(-8f, 14f, 0f), 0f, FallbackModels.Outline);
            item.important = true;
            return item;
        }

        /// <summary>
        /// Changes the ore item itself, so the furnace turns it into result after the given number
        /// of seconds.
        /// </summary>
        private static void Smelts(InventoryItem ore, InventoryItem result, float seconds)
        {
            ore.processable = true;
            ore.processType = InventoryItem.ProcessType.Smelting;
            ore.processedItem = result;
            ore.processTime = seconds;
        }

        // Legendary weapons cloned from a vanilla model.
        internal static InventoryItem Weapon(InventoryItem source, string name, string description,
                                             MeshBuilder model, int damage, float speed, float range)
        {
            // positionOffset is reset and attackTypes emptied, so the clone keeps no placement
            // offset or weakness types from the vanilla sword.
            InventoryItem item = Clone(source, name, description);
            item.scale = 1f;
            item.positionOffset = Vector3.zero;

            item.attackDamage = damage;
            item.attackSpeed = speed;
            item.attackRange = range;
            item.sharpness = 1f;
            item.swingFx = true;
            item.attackTypes = new MobType.Weakness[0];

            ApplyModel(item, model, 0.5f);
            item.sprite = IconFactory.RenderWeapon(name, model, IconFactory.WeaponView, FallbackModels.Outline);
            return item;
        }

        // Obamium armor clone with its own violet-tinted material and a recoloured icon.
        private static InventoryItem CreateArmor(ItemManager manager, ArmorPieceDef piece)
        {
            // Returns null instead of throwing when the vanilla base piece is absent.
            InventoryItem source = ItemRegistry.FindVanilla(manager, piece.BaseItem);
            if (source == null) return null;

            InventoryItem armour = Clone(source, piece.Name, piece.Description);
            armour.armor = piece.Armor;
            armour.armorComponent = PhasiumSet.CreateSetText(SetBonusText);

            // The source material is copied so the tint does not change the vanilla Obamium armor.
            // The texture is cleared, and emission is enabled only when the shader exposes these
            // properties.
            Material material = new Material(source.material);
            material.name = piece.Name;
            if (material.HasProperty("_Color")) material.color = new Color(0.86f, 0.84f, 1f);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", null);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(0.1f, 0.16f, 0.34f));
            }
            armour.material = ItemRegistry.Keep(material);

            Color shadow = new Color(0.2f, 0.14f, 0.46f);
            Color middle = new Color(0.68f, 0.62f, 1f);
            Color light = new Color(0.86f, 1f, 1f);
            // Maps each icon pixel by brightness into a three-stop ramp. For a pixel whose
            // brightest channel is 0.2, lum is 0.3, giving Lerp(shadow, middle, 0.6). For 0.5, lum
            // is 0.75, giving Lerp(middle, light, 0.5). Any channel of about 0.667 or more clamps
            // lum to 1 and gives pure light.
            armour.sprite = IconFactory.Recolor(piece.Name, source.sprite, (c, u, v) =>
            {
                float lum = Mathf.Clamp01(Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * 1.5f);
                return lum < 0.5f ? Color.Lerp(shadow, middle, lum * 2f) : Color.Lerp(middle, light, lum * 2f - 1f);
            });
            return armour;
        }

        /// <summary>
        /// Per-piece alloy cost and armor value, 67 armor for the full set. Item is filled in by
        /// Create and read by Register for recipes and registration.
        /// </summary>
        public static readonly ArmorPieceDef[] Armor =
        {
            new ArmorPieceDef { Name = "Astral Helmet", Description = "Woven from fallen starlight.",
                BaseItem = "Obamium Helmet", Cost = 4, Armor = 12 },
            new ArmorPieceDef { Name = "Astral Chestplate", Description = "Woven from fallen starlight.",
                BaseItem = "Obamium Chestplate", Cost = 7, Armor = 25 },
            new ArmorPieceDef { Name = "Astral Pants", Description = "Woven from fallen starlight.",
                BaseItem = "Obamium Pants", Cost = 6, Armor = 20 },
            new ArmorPieceDef { Name = "Astral Boots", Description = "Woven from fallen starlight.",
                BaseItem = "Obamium Boots", Cost = 3, Armor = 10 }
        };
    }
}
