/*
 * Defines every boss archetype as data and resolves which enemy hosts each one. ArchetypeDef holds
 * the tint, size, speed, resistance, gem, charm and drop settings, and its Mob property looks up
 * the host on demand. Archetypes holds the fixed list: four mini-bosses come from the field
 * initializer, and three end bosses are appended by the static constructor. It offers lookup by
 * kind or a random mini-boss. Static field initializers run before the static constructor body, so
 * the appended array always holds all seven.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.UI;
using UnityEngine;
using UnityEngine.AI;

namespace MuckAscendant.Bosses {
    /// <summary>Behaviour recipe shared by every boss kind.</summary>
    public sealed class ArchetypeDef {
        public ArchetypeKind Kind;
        public string Name;
        public string Warning;          // shown as a banner on spawn
        public string MobName;          // which vanilla enemy hosts the fight
        public Color Tint;
        public float TintAmount = 0.65f;
        public float Emission = 0.35f;  // energy glow on top of the tint
        public string ChatColor;        // '#rrggbb'
        public float Health = 1f;
        public float Scale = 1f;
        public float Speed = 1f;
        public float PhysicalResist;    // ice armour: share of physical damage ignored
        public float AnimationSpeed = 1f;
        public Func<InventoryItem> Gem; // the personal signature gem
        public Func<Powerup> Charm;     // the personal charm this archetype can drop
        public float CharmChance;
        public EliteDrop[] Drops = new EliteDrop[0];
        public bool IsMiniBoss = true;                // false keeps it out of the random pool
        public Func<MobType> MobSource;                  // resolves the host (the result is cached)
        /// <summary>
        /// Cached host, null until a lookup succeeds, so a failed lookup is retried on the next
        /// read.
        /// </summary>
        private MobType mob;
        /// <summary>Which enemy hosts the fight - by name, no numeric index to break later.</summary>
        public MobType Mob {
            get {
                if (mob != null) return mob;
                // A MobSource overrides the name search; a null result from it is logged on every
                // read and never cached.
                if (MobSource != null) {
                    mob = MobSource();
                    if (mob == null) Log.Error("Monster of " + Name + " not found, it cannot spawn.");
                    return mob;
                }
                MobSpawner spawner = MobSpawner.Instance;
                // With no spawner or mob list yet, this returns null quietly, without logging or
                // caching, so a later read can still succeed.
                if (spawner == null || spawner.allMobs == null) return null;
                foreach (MobType type in spawner.allMobs) {
                    // The match ignores case, so "gronk" would also find a mob named "Gronk"; the
                    // first match wins and is cached.
                    if (type != null && string.Equals(type.name, MobName, StringComparison.OrdinalIgnoreCase))
                        return mob = type;
                }
                Log.Error("Monster '" + MobName + "' not found, " + Name + " cannot spawn.");
                return null;
            }
        }
        /// <summary>
        /// Wraps Name in a rich-text color tag built from ChatColor and closes the tag itself.
        /// </summary>
        public string ColoredName { get { return "<color=" + ChatColor + ">" + Name + "</color>"; } }
    }

    /// <summary>Every boss archetype, with its host, identity and gimmick knobs.</summary>
    public static class Archetypes {
        /// <summary>
        /// The first four entries keep the default IsMiniBoss of true and make up the random pool.
        /// </summary>
        private static readonly ArchetypeDef[] all = new[] {
            new ArchetypeDef { Kind = ArchetypeKind.InfernoLord, Name = "Inferno Lord", Warning = "Keep moving - the ground itself will burn", MobName = "Gronk",
                Tint = new Color(1f, 0.42f, 0.04f), ChatColor = "#ff7a1a", Emission = 0.5f,
                Gem = () => BossGems.All[BossGems.Orange].Item, Charm = () => CharmRegistry.PhoenixEmber, CharmChance = 0.15f,
                Drops = new[] {
                    new EliteDrop("Voidium Shard", 3, 6), new EliteDrop("Coal", 10, 20),
                    new EliteDrop("Obamium bar", 2, 5, 0.7f), new EliteDrop("Coin", 30, 60) } },
            new ArchetypeDef { Kind = ArchetypeKind.FrostWarden, Name = "Frost Warden", Warning = "Its ice armor shrugs off steel - use magic", MobName = "Chief",
                Tint = new Color(0.25f, 0.6f, 1f), ChatColor = "#5aa9ff", PhysicalResist = 0.5f, Health = 0.8f,
                Gem = () => BossGems.All[BossGems.Blue].Item, Charm = () => CharmRegistry.StarlightPrism, CharmChance = 0.15f,
                Drops = new[] {
                    new EliteDrop("Voidium Shard", 3, 6), new EliteDrop("Mithril bar", 6, 12),
                    new EliteDrop("Adamantite bar", 3, 7, 0.7f), new EliteDrop("Coin", 30, 60) } },
            new ArchetypeDef { Kind = ArchetypeKind.ShadowAssassin, Name = "Shadow Assassin", Warning = "Watch your back", MobName = "Goblin",
                Tint = new Color(0.34f, 0.10f, 0.62f), TintAmount = 0.8f, Emission = 0.6f, ChatColor = "#b06bff",
                Health = 8.5f, Scale = 1.3f, Speed = 2.1f, AnimationSpeed = 1.7f,
                Gem = () => AstralContent.ShadowEssence, Charm = () => CharmRegistry.VoidSiphon, CharmChance = 0.15f,
                Drops = new[] { new EliteDrop("Voidium Shard", 4, 7), new EliteDrop("Ruby", 2, 4),
                    new EliteDrop("Coin", 60, 120) } },
            new ArchetypeDef { Kind = ArchetypeKind.AncientColossus, Name = "Ancient Colossus", Warning = "When it raises its arms, jump", MobName = "Big Chunk",
                Tint = new Color(0.80f, 0.10f, 0.08f), ChatColor = "#ff4a3d", PhysicalResist = 0.2f, Health = 1.15f, Scale = 1.1f,
                Gem = () => BossGems.All[BossGems.Red].Item, CharmChance = 0.15f,
                Drops = new[] {
                    new EliteDrop("Voidium Shard", 3, 6), new EliteDrop("Chunkium bar", 3, 6),
                    new EliteDrop("Obamium bar", 1, 3, 0.5f), new EliteDrop("Coin", 30, 60) } },
        };

        public static IReadOnlyList<ArchetypeDef> All { get { return all; } }
        /// <summary>
        /// Linear search over all seven entries; it returns null for a kind with no entry.
        /// </summary>
        public static ArchetypeDef Get(ArchetypeKind kind) {
            foreach (ArchetypeDef def in all) if (def.Kind == kind) return def;
            return null;
        }
        /// <summary>A random archetype among the mini-bosses.</summary>
        public static ArchetypeDef RandomMiniBoss() {
            // The pool is rebuilt on every call and holds the four mini-bosses.
            var pool = new List<ArchetypeDef>();
            foreach (ArchetypeDef def in all) if (def.IsMiniBoss) pool.Add(def);
            // The int overload of Random.Range excludes its upper bound, so indexes run from 0 to
            // Count - 1; an empty pool would make pool[0] throw.
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        static Archetypes() {
            // End bosses, kept out of the random pool. The Ender Bob host is resolved
            // lazily - it is only there once the boat exists.
            all = Append(all,
                new ArchetypeDef { Kind = ArchetypeKind.VoidSovereign, Name = "Void Sovereign", Warning = "Devourer of Stars", MobName = "Guardian",
                                   Tint = new Color(0.42f, 0.10f, 0.80f), TintAmount = 0.75f, ChatColor = "#d68bff",
                                   Health = 8f, Scale = 1.35f, Speed = 1.1f, PhysicalResist = 0.15f, IsMiniBoss = false,
                                   Drops = new[] { new EliteDrop("Coin", 250, 400) } },
                new ArchetypeDef { Kind = ArchetypeKind.Voidling, Name = "Voidling", Warning = "", MobName = "Goblin",
                                   Tint = new Color(0.55f, 0.12f, 0.95f), TintAmount = 0.9f, Emission = 0.7f, ChatColor = "#d68bff",
                                   Health = 1.4f, Scale = 0.75f, Speed = 1.7f, AnimationSpeed = 1.2f, IsMiniBoss = false,
                                   Drops = new[] { new EliteDrop("Voidium Shard", 1, 1, 0.15f) } },
                new ArchetypeDef { Kind = ArchetypeKind.EnderBob, Name = "Ender Bob", Warning = "Wyrm of the Last Tide",
                                   MobName = "Bob", MobSource = () => Boat.Instance ? Boat.Instance.dragonBoss : null,
                                   Tint = new Color(0.10f, 0.78f, 0.72f), TintAmount = 0.55f, Emission = 0.45f, ChatColor = "#1fb8a8",
                                   IsMiniBoss = false, Drops = new[] { new EliteDrop("Coin", 300, 500) } });
        }

        private static ArchetypeDef[] Append(ArchetypeDef[] list, params ArchetypeDef[] more) {
            // Copies list to the front and more after it; for example, 4 + 3 entries give a 7-slot
            // array in that order.
            var result = new ArchetypeDef[list.Length + more.Length];
            Array.Copy(list, result, list.Length);
            Array.Copy(more, 0, result, list.Length, more.Length);
            return result;
        }
    }
}
