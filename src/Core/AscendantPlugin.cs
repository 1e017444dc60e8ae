/*
 * Entry point that BepInEx loads for the mod. Awake binds the logger first, runs guarded setup for
 * configuration, the embedded model bundle and networking, and hands the item-registration modules
 * to ItemRegistry. It then calls each subsystem's static Init, builds one persistent host
 * GameObject that carries the runtime MonoBehaviours, and applies the Harmony patches last.
 * Several types get both a static Init call and a component on the host.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MuckAscendant.Bosses;
using MuckAscendant.Items;
using MuckAscendant.Systems;
using MuckAscendant.Systems.PostGame;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;
using MuckAscendant.WorldGen;
using UnityEngine;

namespace MuckAscendant.Core
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInIncompatibility(LegacyGuid)]
    public class AscendantPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin, Guid names the Harmony instance created at the end of
        /// Awake.
        /// </summary>
        public const string Guid = "com.belvoza.muckascendant";
        public const string Name = "Muck Ascendant";
        public const string Version = "4.1.1";
        public const string LegacyGuid = "com.pelririo.muckkatana";

        void Awake()
        {
            // Binding comes first because Log drops messages while no source is bound, and the
            // Guard calls below report through it.
            Log.Bind(Logger);
            // Each Guard catches and logs its step's exception, so a failed config, bundle or
            // network step does not stop Awake; the returned bool is ignored here.
            Log.Guard("Configuration", ModConfig.Init);
            Log.Guard("Model bundle", BundleLoader.Load);
            Log.Guard("Networking", ModNet.Init);
            // From here on nothing is guarded, so an exception in any call ends Awake before the
            // later systems, the host object and the patches are set up.
            Session.Init();

            // Each module is a named delegate taking the game's ItemManager, as
            // PhasiumSet.Register shows; they are handed over in the order written.
            ItemRegistry.AddModule("Legendary tools", LegendaryTools.Register);
            ItemRegistry.AddModule("Boss gems", BossGems.Register);
            ItemRegistry.AddModule("Legendary tool recipes", LegendaryTools.RegisterRecipes);
            ItemRegistry.AddModule("Phasium", PhasiumSet.Register);
            ItemRegistry.AddModule("Astral tier", AstralContent.Register);
            ItemRegistry.AddModule("Post-game", EnderContent.Register);
            ItemRegistry.AddModule("Charms", CharmRegistry.Register);
            StructureBoost.Init();
            ArmorSlotFix.Init();
            ModalLock.Init();
            ChestChoices.Init();
            Banners.Init();
            EliteMob.Init();
            ArchetypeShrines.Init();
            Hazards.Init();
            RaidBoss.Init();
            AstralOre.Init();
            Cooldowns.Init();
            StatusEffects.Init();
            SetBonuses.Init();
            Combat.Init();
            PlayerFx.Init();
            WeaponAbilities.Init();
            SaveTransfer.Init();
            WorldState.Init();
            SaveSession.Init();
            WorldCode.Init();
            ClientSaves.Init();
            EndlessMode.Init();
            Voyage.Init();
            EnderBob.Init();
            // This runs after all the static Init calls, so every component is attached only once
            // its type's static setup has completed.
            CreateSystems();
            PatchRunner.Apply(new Harmony(Guid));
            Logger.LogInfo($"{Name} {Version} ready. Settings: BepInEx/config/MuckAscendant.cfg");
        }

        static void CreateSystems()
        {
            var host = new GameObject("MuckAscendant");
            // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps it and every attached component alive across scene loads.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);

            host.AddComponent<Vfx>();
            host.AddComponent<Sfx>();
            host.AddComponent<FloatingText>();
            host.AddComponent<HudSpawner>();
            host.AddComponent<WeaponAbilities>();
            host.AddComponent<Hazards>();
            host.AddComponent<RaidBoss>();
            host.AddComponent<ProgressionScaler>();
            host.AddComponent<DebugTools>();
            host.AddComponent<AstralShower>();
            host.AddComponent<PerkChoiceUI>();
            host.AddComponent<ChestChoices>();
            host.AddComponent<EncounterDirector>();
            host.AddComponent<ModNetDriver>();
            host.AddComponent<SaveSession>();
            host.AddComponent<ClientSaves>();
            host.AddComponent<SaveMenu>();
            host.AddComponent<RestoreOverlay>();
            host.AddComponent<ChoiceWindow>();
            host.AddComponent<EndlessMode>();
            host.AddComponent<Voyage>();
            host.AddComponent<EnderBob>();
        }
    }
}
