/*
 * Register clones vanilla Obamium items into a Phasium Bar and four armour pieces, gives each an
 * anvil recipe, and registers them beside the Obamium Helmet. The clones live in static fields, so
 * a repeated Register reuses them and only redoes recipes and registration. Two Harmony postfixes
 * compare worn item ids with Pieces: the Player patch raises totalArmor, and the PlayerStatus
 * patch sets the speed multiplier and raises the private armorTotal field. Pieces must stay
 * ordered helmet, chest, legs, feet, because index i is checked against armour slot i.
 */
using HarmonyLib;
using MuckAscendant.Core;
using System;
using UnityEngine;

namespace MuckAscendant.Items
{
    // A second equipment line, built on top of Obamium: a Phasium Bar plus four
    // armour pieces. Wearing all four boosts defence and movement speed. It
    // leans on the armour system that is already there rather than adding a
    // new one.
    public sealed class ArmorPieceDef
    {
        public string Name;      // shown in the game
        public string Description;
        public string BaseItem;  // the Obamium piece it is copied from
        public int Cost;         // Phasium bars needed
        public int Armor;
        /// <summary>
        /// This stays null until Register finds the base item. Matches treats a null Item as never
        /// worn, so the set cannot complete without it.
        /// </summary>
        public InventoryItem Item;
    }

    public static class PhasiumSet
    {
        /// <summary>
        /// Copy sweeps icon hues between these two colours. Purple has hue ≈ 0.755 and turquoise ≈
        /// 0.510, so the sweep passes through blue.
        /// </summary>
        static readonly Color purple = new Color(.62f, .25f, .95f);
        static readonly Color turquoise = new Color(.10f, .90f, .95f);
        /// <summary>
        /// This tints the cloned 3D material, not the icon.
        /// </summary>
        static readonly Color materialTone = new Color(.45f, .85f, 1f);

        /// <summary>
        /// If this is null, LocalSetBonusPatch still applies the speed bonus but leaves armour
        /// untouched.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerStatus, float> armorTotal =
            GameRefs.Field<PlayerStatus, float>("armorTotal");

        public const float SetDefenseBonus = 0.20f;
        public const float SetSpeedBonus = 0.20f;
        /// <summary>
        /// Worked values through BoostedArmor: 40 → 48; 80 → 96, capped to 90; 95 → 114, capped to
        /// 90, then raised back to the base of 95.
        /// </summary>
        public const int MaxTotalArmor = 90;
        const string SetBonusText = "Full set - Phasium Resonance: +20% Defense and +20% Movement Speed.";
        const string TabAnchor = "Obamium Helmet";

        public static readonly ArmorPieceDef[] Pieces =
        {
            new ArmorPieceDef { Name = "Phasium Helmet",
                Description = "Forged from a luminous Obamium and Chunkium alloy.",
                BaseItem = "Obamium Helmet", Cost = 5 },
            new ArmorPieceDef { Name = "Phasium Chestplate",
                Description = "Heavy cosmic-alloy breastplate built to deflect crushing blows.",
                BaseItem = "Obamium Chestplate", Cost = 10 },
            new ArmorPieceDef { Name = "Phasium Pants",
                Description = "Reinforced alloy greaves engineered for agility in battle.",
                BaseItem = "Obamium Pants", Cost = 8 },
            new ArmorPieceDef { Name = "Phasium Boots",
                Description = "Lightweight alloy boots that accelerate every stride.",
                BaseItem = "Obamium Boots", Cost = 4 },
        };

        public static InventoryItem Bar;

        public static void Register(ItemManager manager)
        {
            InventoryItem obamium = ItemRegistry.FindVanilla(manager, "Obamium bar");
            InventoryItem chunkium = ItemRegistry.FindVanilla(manager, "Chunkium bar");
            InventoryItem anvil = ItemRegistry.FindVanilla(manager, "Anvil");
            // Without both vanilla bars nothing is created or registered.
            if (obamium == null || chunkium == null) return;

            // The bar is created once; later Register calls reuse it.
            if (Bar == null)
            {
                Bar = Copy(obamium, "Phasium Bar",
                    "Luminous cosmic alloy forged from Obamium and Chunkium.");
                Bar.armor = 0; // a bar is not worn
            }
            ItemRegistry.SetRecipe(Bar, anvil, 1,
                ItemRegistry.Need(obamium, 1), ItemRegistry.Need(chunkium, 1));
            ItemRegistry.Register(manager, Bar, TabAnchor);

            foreach (var piece in Pieces)
            {
                var source = ItemRegistry.FindVanilla(manager, piece.BaseItem);
                // A piece whose Obamium base is missing is skipped and its Item stays null.
                if (source == null) continue;
                if (piece.Item == null)
                {
                    piece.Item = Copy(source, piece.Name, piece.Description);
                    // The Obamium piece's armour value is kept, so a single piece is no stronger
                    // than Obamium; only the full set is boosted.
                    piece.Item.armor = source.armor;
                    // Each piece gets its own new component carrying the set text, replacing the
                    // one cloned from the Obamium piece.
                    piece.Item.armorComponent = CreateSetText(SetBonusText);
                }
                // The full set costs 5 + 10 + 8 + 4 = 27 bars, and each bar needs one Obamium and
                // one Chunkium bar.
                ItemRegistry.SetRecipe(piece.Item, anvil, 1,
                    ItemRegistry.Need(Bar, piece.Cost));
                ItemRegistry.Register(manager, piece.Item, TabAnchor);
            }
        }

        // Creates a fresh armour component that carries the set-bonus text
        // shown for the piece.
        public static ArmorComponent CreateSetText(string text)
        {
            var component = ItemRegistry.Keep(ScriptableObject.CreateInstance<ArmorComponent>());
            component.setBonus = text;
            return component;
        }

        // Checks all four slots and reports whether the player is wearing the
        // complete set.
        public static bool IsFullSet(ArmorPieceDef[] pieces, int helmet, int torso, int legs, int feet)
        {
            // The pieces array needs at least four entries; each slot's item id must equal the
            // matching piece's item id.
            return Matches(pieces[0], helmet)
                && Matches(pieces[1], torso)
                && Matches(pieces[2], legs)
                && Matches(pieces[3], feet);
        }

        public static bool IsFullSet(ArmorPieceDef[] pieces, InventoryItem[] worn)
        {
            // Null or short arrays and empty slots all count as not wearing the set.
            if (worn == null || worn.Length < 4) return false;
            for (int i = 0; i < 4; i++)
                if (worn[i] == null || !Matches(pieces[i], worn[i].id)) return false;
            return true;
        }

        static bool Matches(ArmorPieceDef piece, int id)
        {
            return piece.Item != null && piece.Item.id == id;
        }

        // The full set adds 20% to the armor value, capped at MaxTotalArmor
        // but never below the base value.
        public static int BoostedArmor(int baseArmor)
        {
            return Mathf.Max(baseArmor, Mathf.Min(MaxTotalArmor, Mathf.RoundToInt(baseArmor * (1f + SetDefenseBonus))));
        }

        [HarmonyPatch(typeof(Player), "UpdateArmor")]
        static class ServerArmorPatch
        {
            static void Postfix(Player __instance)
            {
                try
                {
                    var worn = __instance != null ? __instance.armor : null;
                    // A failure is counted by Log.PatchFailed and swallowed, so the game's
                    // UpdateArmor result still stands.
                    if (worn != null && worn.Length >= 4 && IsFullSet(Pieces, worn[0], worn[1], worn[2], worn[3]))
                        __instance.totalArmor = BoostedArmor(__instance.totalArmor);
                }
                catch (Exception e) { Log.PatchFailed("Player.UpdateArmor (Phasium)", e); }
            }
        }

        [HarmonyPatch(typeof(PlayerStatus), "CheckArmorSetBonus")]
        static class LocalSetBonusPatch
        {
            static void Postfix(PlayerStatus __instance)
            {
                try
                {
                    if (__instance == null || !IsFullSet(Pieces, __instance.armor)) return;
                    // On a full set this overwrites the multiplier with 1.2, whatever
                    // CheckArmorSetBonus set before.
                    __instance.currentSpeedArmorMultiplier = 1f + SetSpeedBonus;
                    if (armorTotal != null)
                        armorTotal(__instance) = BoostedArmor(Mathf.RoundToInt(armorTotal(__instance)));
                }
                catch (Exception e) { Log.PatchFailed("PlayerStatus.CheckArmorSetBonus (Phasium)", e); }
            }
        }

        static InventoryItem Copy(InventoryItem source, string name, string description)
        {
            // The clone is a separate object, and its name, description, processing fields,
            // rarity, material and icon are then replaced.
            var item = ItemRegistry.Keep(UnityEngine.Object.Instantiate(source));
            item.name = name;
            item.description = description;
            item.processable = false;
            // Clearing these prevents the clone from inheriting the source item's processing
            // result.
            item.processedItem = null;
            item.rarity = InventoryItem.ItemRarity.Epic;

            // A new Material is made so that tinting never changes the source's material. The
            // Standard shader is the fallback when the source has none.
            Material material = source.material != null
                ? new Material(source.material)
                : new Material(Shader.Find("Standard"));
            material.name = name;
            if (material.HasProperty("_Color")) material.color = materialTone;
            item.material = ItemRegistry.Keep(material);

            Color.RGBToHSV(purple, out float h1, out _, out _);
            Color.RGBToHSV(turquoise, out float h2, out _, out _);
            item.sprite = IconFactory.Recolor(name, source.sprite,
                (baseColor, u, v) =>
                {
                    Color.RGBToHSV(baseColor, out _, out float s, out float val);
                    return Color.HSVToRGB(
                        Mathf.Lerp(h1, h2, Mathf.Clamp01(u * .6f + v * .4f)),
                        Mathf.Lerp(s, .7f, .7f),
                        Mathf.Clamp01(val * 1.5f + .14f));
                });
            return item;
        }
    }
}
