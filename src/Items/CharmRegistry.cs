using System.Collections.Generic;
using MuckAscendant.Core;
using MuckAscendant.Systems.Save;
using UnityEngine;

namespace MuckAscendant.Items
{
    // The three legendary charms: powerups of our own that stack like the game's. They are never
    // among a chest's cards; they come from mini-bosses, Ender Bob and the Void Heart's choice.
    // What each one does lives in Charms and Combat.
    public static class CharmRegistry
    {
        public static Powerup PhoenixEmber;
        public static Powerup StarlightPrism;
        public static Powerup VoidSiphon;

        /// <summary>
        /// Adds the charms to the game's powerup table, each under the first free id from the
        /// table's size upward. With the game's dense ids that is the next id, so the owned
        /// counts, which the game keeps in an array the size of the table, cover the charms too.
        /// </summary>
        public static void Register(ItemManager manager)
        {
            if (manager.allPowerups == null)
            {
                Log.Error("The game has no powerup table yet, the charms are not registered.");
                return;
            }

            // Created once; another item list reuses the same charms.
            if (PhoenixEmber == null)
            {
                PhoenixEmber = Create("Phoenix Ember",
                    "A killing blow leaves you standing with a third of your health and bursts into flame around you.\n"
                    + "Recharges slowly, each extra ember faster.",
                    AstralModels.PhoenixEmber());
                StarlightPrism = Create("Starlight Prism",
                    "Critical hits echo: starlight strikes the nearest other enemy for part of the damage.\n"
                    + "Each extra prism strengthens the echo.",
                    AstralModels.StarlightPrism());
                VoidSiphon = Create("Void Siphon",
                    "Every kill draws back a little health and shortens your ability cooldowns.\n"
                    + "Each extra siphon pulls harder.",
                    AstralModels.VoidSiphon());
            }

            foreach (Powerup charm in new[] { PhoenixEmber, StarlightPrism, VoidSiphon })
            {
                // A table that already holds this charm keeps its id.
                Powerup known;
                if (manager.allPowerups.TryGetValue(charm.id, out known) && known == charm)
                {
                    continue;
                }

                int id = manager.allPowerups.Count;
                while (manager.allPowerups.ContainsKey(id))
                {
                    id++;
                }

                charm.id = id;
                manager.allPowerups.Add(id, charm);
                Log.Debug("Charm registered: '" + charm.name + "' id=" + id);
            }
        }

        private static Powerup Create(string name, string description, MeshBuilder model)
        {
            Powerup charm = ItemRegistry.Keep(ScriptableObject.CreateInstance<Powerup>());
            charm.name = name;
            charm.description = description;
            charm.tier = Powerup.PowerTier.Orange;
            // The model a dropped charm shows, like an item's (see AstralContent.ApplyModel).
            charm.mesh = model.ToMesh(name);
            charm.material = model.ToMaterial(name, Shader.Find("Standard"), 0.5f);
            charm.sprite = IconFactory.Render(name, model, Quaternion.Euler(-8f, 14f, 0f), 0f, FallbackModels.Outline);
            return charm;
        }

        /// <summary>True for the three charms, false for the game's own powerups and null.</summary>
        public static bool IsCharm(Powerup powerup)
        {
            return powerup != null && (powerup == PhoenixEmber || powerup == StarlightPrism || powerup == VoidSiphon);
        }

        /// <summary>How many of this charm the local player holds; 0 while it is not in the game's table.</summary>
        public static int Owned(Powerup charm)
        {
            ItemManager manager = ItemManager.Instance;
            Powerup known;
            if (charm == null || manager == null || manager.allPowerups == null
                || !manager.allPowerups.TryGetValue(charm.id, out known) || known != charm)
            {
                return 0;
            }

            int[] counts = PlayerState.LocalPowerups();
            return counts != null && charm.id < counts.Length ? counts[charm.id] : 0;
        }

        /// <summary>Every registered charm, in a new list: the Void Heart's three cards.</summary>
        public static List<Powerup> Choices()
        {
            var choices = new List<Powerup>();
            foreach (Powerup charm in new[] { PhoenixEmber, StarlightPrism, VoidSiphon })
            {
                if (charm != null)
                {
                    choices.Add(charm);
                }
            }
            return choices;
        }

        /// <summary>One of the charms at random, or null before they exist.</summary>
        public static Powerup Random()
        {
            List<Powerup> choices = Choices();
            return choices.Count == 0 ? null : choices[UnityEngine.Random.Range(0, choices.Count)];
        }
    }
}
