using MuckAscendant.Core;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.Systems.PostGame;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// What an elite leaves behind. Runs on the server and drops plain items
    /// through the game's own protocol, each spawned with an explicit id.
    /// </summary>
    public static class EliteLoot
    {
        /// <summary>
        /// Example: an item stacking to 50 drops at most 150 per call.
        /// </summary>
        private const int MaxStacksPerDrop = 3; // scattered as a small heap

        /// <summary>The server-side death hook.</summary>
        public static void DropFor(EliteMob elite)
        {
            if (elite == null || elite.Def == null)
            {
                return;
            }

            var def = elite.Def;
            var position = elite.transform.position;

            // The Ender's hoard appears by the boat, wherever the creature fell.
            if (def.Kind == ArchetypeKind.EnderBob)
            {
                position = EnderHoardSpot(position);
            }
            // Loot that would land in the water is moved to dry land nearby.
            Vector3 shore;
            // Loot below water level plus 0.5 moves to a spawn point within 60; if none is found
            // it stays.
            if (position.y < GameRefs.WaterLevel + 0.5f
                && GameRefs.TryFindSpawnPoint(position, 0f, 60f, out shore))
            {
                position = shore;
            }

            // The class gem first.
            var gem = def.Gem != null ? def.Gem() : null;
            if (gem != null)
            {
                Drop(gem, 1, position);
            }

            foreach (var drop in def.Drops)
            {
                // The roll is made separately for each entry.
                if (Random.value >= drop.Chance)
                {
                    continue;
                }
                // Entries naming an unknown item are skipped without a message.
                var item = ItemRegistry.Find(drop.Item);
                if (item != null)
                {
                    Drop(item, Roll(drop), position);
                }
            }

            // The Void Sovereign and the Ender Bob have their own rewards;
            // other mini-bosses may drop a charm.
            if (def.Kind == ArchetypeKind.VoidSovereign)
            {
                DropRaidRewards(position);
                return;
            }
            if (def.Kind == ArchetypeKind.EnderBob)
            {
                DropEnderRewards(position);
                return;
            }
            // Plain elites drop only their gem and items, with no announcement.
            if (!def.IsMiniBoss)
            {
                return;
            }
            // A named legendary gets its own signature boon; others roll charms.
            var charm = def.Charm != null ? def.Charm() : CharmRegistry.Random();
            bool charmDropped = charm != null && Random.value < def.CharmChance;
            if (charmDropped)
            {
                PerkChoiceUI.DropPowerup(charm.id, position + Vector3.up * 1.5f);
            }

            ServerSend.SendChatMessage(-1, "", def.ColoredName + " <color=orange>has fallen"
                + (gem != null ? " and dropped " + gem.name : "")
                + (charmDropped ? " and <color=#ffd24a>" + charm.name + "</color>" : "") + "!");
        }

        private static int Roll(EliteDrop drop)
        {
            // Example: Min 5 and Max 2 give 2 to 5; Min -3 and Max 4 give 0 to 4.
            int lo = Mathf.Max(0, Mathf.Min(drop.Min, drop.Max));
            int hi = Mathf.Max(drop.Min, drop.Max);
            // Amounts that can exceed one scale with the run's loot multiplier,
            // clamped between 1x and 2x.
            float luck = hi > 1 ? Mathf.Clamp(ProgressionScaler.Loot, 1f, 2f) : 1f;
            // The integer Random.Range excludes its upper bound, hence hi + 1. Example: a roll of
            // 4 with luck 1.5 gives 6.
            return Mathf.RoundToInt(Random.Range(lo, hi + 1) * luck);
        }

        /// <summary>Hearts the Sovereign leaves: one per living player, between one and eight.</summary>
        private static int RaidHearts()
        {
            // At least one heart, even when no player is alive.
            return Mathf.Clamp(GameRefs.LivingPlayers(), 1, 8);
        }

        /// <summary>
        /// The raid's reward: its blade, one Void Heart per living player,
        /// crystal and voidium.
        /// </summary>
        private static void DropRaidRewards(Vector3 position)
        {
            Drop(AstralContent.EclipseBlade, 1, position);
            int hearts = RaidHearts();
            for (int i = 0; i < hearts; i++)
            {
                Drop(AstralContent.VoidHeart, 1, position);
            }
            // Integer ranges exclude the upper bound: 10 to 20 crystal and 8 to 14 voidium.
            Drop(AstralContent.AstralCrystal, Random.Range(10, 21), position);
            Drop(AstralContent.VoidiumShard, Random.Range(8, 15), position);
            ServerSend.SendChatMessage(-1, "",
                "<color=#d68bff>The Void Sovereign has been slain! <color=#ffd24a>Its blade and hearts lie on the ground.");
        }

        /// <summary>Where the Ender's hoard goes: dry land near the boat, else a random living player, else where it died.</summary>
        private static Vector3 EnderHoardSpot(Vector3 fallback)
        {
            var boat = Boat.Instance;
            Vector3 spot;
            // Searches 6 to 40 units around the boat.
            if (boat != null && GameRefs.TryFindSpawnPoint(boat.transform.position, 6f, 40f, out spot))
            {
                return spot;
            }
            var target = GameRefs.RandomLivingPlayer();
            if (target != null)
            {
                return target.transform.position;
            }
            return fallback;
        }

        /// <summary>
        /// The Ender Bob's reward: a stack of Ender's Scales per living player,
        /// possibly the Wyrmfang, a Void Heart, crystal, voidium and sometimes a charm.
        /// </summary>
        private static void DropEnderRewards(Vector3 position)
        {
            // One stack per living player, between one and eight stacks.
            int raiders = Mathf.Clamp(GameRefs.LivingPlayers(), 1, 8);
            for (int i = 0; i < raiders; i++)
            {
                // 6 to 10 scales per stack.
                Drop(EnderContent.EnderScale, Random.Range(6, 11), position);
            }
            // The Fang is guaranteed on a first slaying and a 35% chance after.
            bool fang = EndlessMode.EnderBobSlain == 0 || Random.value < 0.35f;
            if (fang)
            {
                Drop(EnderContent.Wyrmfang, 1, position);
            }
            Drop(AstralContent.VoidHeart, 1, position);
            // 12 to 20 crystal and 10 to 16 voidium.
            Drop(AstralContent.AstralCrystal, Random.Range(12, 21), position);
            Drop(AstralContent.VoidiumShard, Random.Range(10, 17), position);
            // 25% chance; the registry can still return no charm.
            Powerup charm = Random.value < 0.25f ? CharmRegistry.Random() : null;
            if (charm != null)
            {
                PerkChoiceUI.DropPowerup(charm.id, position + Vector3.up * 1.5f);
            }
            ServerSend.SendChatMessage(-1, "", "<color=#1fb8a8>Ender Bob has been slain! <color=#ffd24a>Its hoard lies on the shore by the ship"
                + (fang ? ", the Wyrmfang among it" : "") + (charm != null ? ", with " + charm.name : "") + ".");
        }

        public static void Drop(InventoryItem item, int amount, Vector3 position)
        {
            // Only the server owner drops items; zero or negative amounts drop nothing.
            if (item == null || amount <= 0 || ItemManager.Instance == null || !LocalClient.serverOwner)
            {
                return;
            }
            // Sending an id the receiving side has no item for would fail in the
            // game's own ItemManager.DropItemAtPosition.
            if (item.id < 0 || !ItemManager.Instance.allItems.ContainsKey(item.id))
            {
                Log.Error("Drop of '" + item.name + "' skipped: the item id " + item.id + " is not registered.");
                return;
            }

            // An item with a stack size below 1 is treated as stacking to 1.
            int stack = Mathf.Max(1, item.max);
            amount = Mathf.Min(amount, stack * MaxStacksPerDrop);

            // One scatter per call: every stack shares the same x and z and rises 0.6 above the
            // one before.
            var scatter = Random.insideUnitCircle * 1.6f;
            var origin = position + new Vector3(scatter.x, 1.5f, scatter.y);

            while (amount > 0)
            {
                // Dropped in stacks of at most the item's stack size.
                int portion = Mathf.Min(amount, stack);
                // The same id goes to the local drop and to the clients, so both refer to one
                // dropped object.
                int nextId = ItemManager.Instance.GetNextId();
                ItemManager.Instance.DropItemAtPosition(item.id, portion, origin, nextId);
                ServerSend.DropItemAtPosition(item.id, portion, nextId, origin);
                amount -= portion;
                origin += Vector3.up * 0.6f;
            }
        }
    }
}
