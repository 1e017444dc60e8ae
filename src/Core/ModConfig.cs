/*
 * Declares every setting of the mod as a BepInEx config entry and binds them all to one file in
 * the BepInEx config folder. Init must run before any entry is read: it first copies settings over
 * from the legacy file name if needed, then opens the file and binds each entry with a section,
 * key, default and description. Number settings go through private Bind overloads that attach an
 * AcceptableValueRange. Reload later re-reads the same file into the already bound entries. The
 * static fields are shared state that other code reads directly.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MuckAscendant.Core
{
    /// <summary>
    /// Static holder for every setting. Each ConfigEntry field stays null until Init has bound it,
    /// so reading one earlier fails.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Combined with Paths.ConfigPath in Init, so the file sits directly in the BepInEx config
        /// folder.
        /// </summary>
        public const string FileName = "MuckAscendant.cfg";
        /// <summary>
        /// Read only by MigrateLegacyFile, as the source of a one-time copy. Nothing is ever
        /// written to this name.
        /// </summary>
        public const string LegacyFileName = "MuckIlkMod.cfg";

        /*
        [ModConfig] VerboseLogging / UnlockRecipesImmediately / PerkChoiceOnChests
        Plain mod feature switches. VerboseLogging only changes writing, not behaviour.
        */
        public static ConfigEntry<bool> VerboseLogging;
        /// <summary>
        /// Bound with the bool overload, so there is no range check. A missing key in the file
        /// takes the default true.
        /// </summary>
        public static ConfigEntry<bool> UnlockRecipesImmediately;
        public static ConfigEntry<bool> PerkChoiceOnChests;

        /*
        [ModConfig] World generation multipliers
        Host value overrides clients.
        */
        public static ConfigEntry<float> BossShrineMultiplier;
        /// <summary>
        /// Stored in the file under section "2 - World Generation" and limited to 1-20. A value
        /// outside that range in the file is brought back into range by the AcceptableValueRange.
        /// </summary>
        public static ConfigEntry<float> BattleShrineMultiplier;
        public static ConfigEntry<float> LootChestMultiplier;

        /*
        [ModConfig] Astral Ore (crafting resource)
        StartDay: first day with landed crystals. NodesPerDay/Rarity: how many fall at
        day start. MaxNodes: hard cap of standing crystals. NodeHealth: durability of
        one; Obamium rock is 1500 for comparison. YieldMultiplier scales the 4-8 gain
        per node. VoidiumDropChance: chance a normal enemy drops a Voidium Shard.
        */
        public static ConfigEntry<int> AstralStartDay;
        /// <summary>
        /// Key "NodesPerDay" in section "3 - Astral Ore". The field name and the key differ, so
        /// renaming one does not rename the other.
        /// </summary>
        public static ConfigEntry<int> AstralNodesPerDay;
        public static ConfigEntry<int> AstralMaxNodes;
        /// <summary>
        /// Stored under key "NodeHealth". Values below 100 or above 100000 are pulled into range.
        /// </summary>
        public static ConfigEntry<int> AstralNodeHp;
        public static ConfigEntry<float> AstralRarity;
        /// <summary>
        /// A fraction from 0 to 1, not a percentage. The default 0.06 means 6 in 100.
        /// </summary>
        public static ConfigEntry<float> VoidiumDropChance;
        public static ConfigEntry<float> AstralYieldMultiplier;

        /*
        [ModConfig] Mini-bosses and raids
        */
        public static ConfigEntry<bool> ArchetypeShrines;
        /// <summary>
        /// Stored under key "RaidsEnabled", not under the field name.
        /// </summary>
        public static ConfigEntry<bool> ArchetypeRaids;
        public static ConfigEntry<int> RaidStartDay;
        public static ConfigEntry<int> RaidIntervalDays;
        public static ConfigEntry<float> NightSpawnChance;
        public static ConfigEntry<int> NightSpawnStartDay;
        /// <summary>
        /// Key "HealthMultiplier". The same key is also used in the raid boss and Ender Bob
        /// sections; BepInEx tells them apart by section plus key.
        /// </summary>
        public static ConfigEntry<float> MiniBossHpMultiplier;
        public static ConfigEntry<float> MiniBossDamageMultiplier;
        /// <summary>
        /// Limited to 0.25-5, so the time between abilities can shrink to a quarter of normal at
        /// most.
        /// </summary>
        public static ConfigEntry<float> MiniBossAbilityCooldown;
        public static ConfigEntry<float> MiniBossScale;

        /*
        [ModConfig] Raid Boss
        NaturalSpawn decides whether the Void Sovereign also arrives on its own - if false
        it only comes when a Void Sigil is used. EnrageThreshold and EnrageAttackSpeed are
        also used on clients for the boss bar marker and the animation speed.
        */
        public static ConfigEntry<bool> RaidBossNaturalSpawn;
        /// <summary>
        /// Limited to 1-500. Day 0 can never be chosen.
        /// </summary>
        public static ConfigEntry<int> RaidBossFirstDay;
        public static ConfigEntry<int> RaidBossIntervalDays;
        public static ConfigEntry<int> RaidBossMaxMinions;
        public static ConfigEntry<float> RaidBossHpMultiplier;
        public static ConfigEntry<float> RaidBossDamageMultiplier;
        /// <summary>
        /// Limited to 0.05-0.95, so phase 2 can never start at full or at zero health.
        /// </summary>
        public static ConfigEntry<float> RaidBossEnrageThreshold;
        /// <summary>
        /// Stored under key "EnrageAttackSpeed". Its floor of 1 means phase 2 is never slower than
        /// phase 1.
        /// </summary>
        public static ConfigEntry<float> RaidBossEnrageSpeed;

        /*
        [ModConfig] Progression scaling (host value overrides clients)
        Elapsed days since StartDay plus the gear tier of the living players, clamped
        to MaxHpScale / MaxDamageScale / MaxLootScale. The game's own difficulty curve
        stays active underneath.
        */
        public static ConfigEntry<bool> ScalingEnabled;
        /// <summary>
        /// Key "StartDay" is also used in section "3 - Astral Ore". They remain separate entries
        /// because their sections differ.
        /// </summary>
        public static ConfigEntry<int> ScalingStartDay;
        public static ConfigEntry<float> HpPerDay;
        public static ConfigEntry<float> DamagePerDay;
        public static ConfigEntry<float> LootPerDay;
        public static ConfigEntry<float> HpPerGearTier;
        public static ConfigEntry<float> DamagePerGearTier;
        public static ConfigEntry<float> LootPerGearTier;
        /// <summary>
        /// The three Max*Scale entries have a floor of 1, so a configured cap can never be below 1.
        /// </summary>
        public static ConfigEntry<float> MaxHpScale;
        public static ConfigEntry<float> MaxDamageScale;
        public static ConfigEntry<float> MaxLootScale;

        /*
        [ModConfig] Weapon abilities
        */
        public static ConfigEntry<float> AbilityCooldownMultiplier;
        /// <summary>
        /// Bound under section "7 - Legendary Gear" with a range of 0.1-10.
        /// </summary>
        public static ConfigEntry<float> AbilityDamageMultiplier;
        /// <summary>
        /// The per-weapon cooldown keys carry the item name, e.g. "AstralCleaverCooldown", and each
        /// range is 0.5-120 seconds.
        /// </summary>
        public static ConfigEntry<float> CleaverCooldown;
        public static ConfigEntry<float> ScepterCooldown;
        public static ConfigEntry<float> EclipseCooldown;

        /// <summary>
        /// The Aegis and Surge entries are stored with an "AstralAegis" or "AstralSurge" key
        /// prefix. The Aegis cooldown floor is 1 second, not 0.5.
        /// </summary>
        public static ConfigEntry<float> AegisCooldown;
        public static ConfigEntry<float> AegisShield;
        public static ConfigEntry<float> AegisNovaDamage;
        /// <summary>
        /// A fraction from 0 to 1. The default 0.03 is three in a hundred.
        /// </summary>
        public static ConfigEntry<float> SurgeLifesteal;
        public static ConfigEntry<float> SurgeSpeed;
        public static ConfigEntry<float> SurgeDuration;
        /// <summary>
        /// Limited to 5-3600 seconds, well above the other cooldowns.
        /// </summary>
        public static ConfigEntry<float> PhoenixCooldown;
        public static ConfigEntry<float> WyrmfangCooldown;

        /*
        [ModConfig] Audio and visuals
        */
        public static ConfigEntry<bool> ShowCooldownHud;
        public static ConfigEntry<bool> ShowFloatingText;
        public static ConfigEntry<bool> ShowBanners;
        /// <summary>
        /// Range 0-2, so 0 is allowed and 2 doubles the default 1.
        /// </summary>
        public static ConfigEntry<float> ParticleDensity;
        public static ConfigEntry<float> EffectVolume;
        /// <summary>
        /// Range 0-1, where 0 disables this mod's shake.
        /// </summary>
        public static ConfigEntry<float> ScreenShake;

        /*
        [ModConfig] Saves
        AutoSaveOnNewDay is host only. SnapshotTimeoutSeconds is how long a save
        waits for player state updates; RestoreGraceSeconds is the undamageable time
        after a restore; SnapshotPushSeconds is the gap between automatic state pushes.
        */
        public static ConfigEntry<bool> AutoSaveOnNewDay;
        /// <summary>
        /// Stored under key "MaxSlots" in section "10 - Saves", limited to 1-200, so at least one
        /// slot always exists.
        /// </summary>
        public static ConfigEntry<int> MaxSaveSlots;
        public static ConfigEntry<float> SnapshotTimeoutSeconds;
        public static ConfigEntry<float> RestoreGraceSeconds;
        /// <summary>
        /// Floor of 15 seconds. A file value such as 5 is raised to 15.
        /// </summary>
        public static ConfigEntry<float> SnapshotPushSeconds;
        public static ConfigEntry<float> ClientAutoSaveSeconds;
        public static ConfigEntry<float> ClientRestoreDelaySeconds;

        /*
        [ModConfig] Post-game
        PostGameEnabled: host only. Endless Ascendant Mode and the return to the island.
        MaxAscension caps the ascension level. The Ascension* values are extra scaling
        on top of progression scaling. ReturnSeconds is how long the sea takes to recede;
        DecisionDelaySeconds is the gap between Bob's fall and the host's choice.
        */
        public static ConfigEntry<bool> PostGameEnabled;
        /// <summary>
        /// Limited to 1-999.
        /// </summary>
        public static ConfigEntry<int> MaxAscension;
        public static ConfigEntry<float> AscensionHealth;
        public static ConfigEntry<float> AscensionDamage;
        public static ConfigEntry<float> AscensionLoot;
        /// <summary>
        /// Range 0-1 per level. The 75% total limit named in the description is not applied here.
        /// </summary>
        public static ConfigEntry<float> AscensionNightSpawn;
        public static ConfigEntry<float> ReturnSeconds;
        public static ConfigEntry<float> DecisionDelaySeconds;

        /*
        [ModConfig] Ender Bob
        Host only. NaturalSpawn decides whether it comes on its own (EnderBobFirstDelayDays
        after Endless Ascendant Mode starts, then every EnderBobIntervalDays) or only when an
        Abyssal Horn is blown.
        */
        public static ConfigEntry<bool> EnderBobNaturalSpawn;
        /// <summary>
        /// The only Ender Bob day setting that may be 0; IntervalDays starts at 1.
        /// </summary>
        public static ConfigEntry<int> EnderBobFirstDelayDays;
        public static ConfigEntry<int> EnderBobIntervalDays;
        public static ConfigEntry<int> EnderBobMaxMinions;
        public static ConfigEntry<float> EnderBobHpMultiplier;
        public static ConfigEntry<float> EnderBobDamageMultiplier;
        public static ConfigEntry<float> EnderBobScale;
        public static ConfigEntry<float> EnderBobEnrageSpeed;

        /*
        [ModConfig] Developer tools
        Enabled turns on the testing panel and the chat command; spawning needs host rights.
        */
        public static ConfigEntry<bool> DebugToolsEnabled;
        /// <summary>
        /// The only entry whose type is not bool, int or float. Init therefore binds it straight on
        /// the file, without a range.
        /// </summary>
        public static ConfigEntry<KeyCode> DebugKey;

        /// <summary>
        /// Created by Init and used by Reload and every Bind helper. Each of them needs Init to
        /// have run first, or the field is null.
        /// </summary>
        private static ConfigFile file;

        /// <summary>
        /// Copies the legacy settings file to the new path. It only does so when the new file does
        /// not exist yet and the legacy one does. If the copy fails, a warning is logged and the
        /// ConfigFile that follows starts from defaults.
        /// </summary>
        private static void MigrateLegacyFile(string path)
        {
            // Resolved in the same folder as the new path, so only the file name changes.
            string old = System.IO.Path.Combine(Paths.ConfigPath, LegacyFileName);
            // Returns early in two cases. If the new file already exists, it is never overwritten.
            // If there is no legacy file, there is nothing to copy.
            if (System.IO.File.Exists(path) || !System.IO.File.Exists(old))
                return;
            // File.Copy without the overwrite flag throws IOException if the target appeared in
            // the meantime. That case lands in the first catch.
            try
            {
                // The legacy file stays in place.
                System.IO.File.Copy(old, path);
                Log.Info("Settings carried over from " + LegacyFileName + " to " + FileName + ". The old file can be deleted.");
            }
            catch (System.IO.IOException e)
            {
                // IOException covers a locked file or a target that already exists. Any other
                // exception type is not caught and leaves Init.
                Log.Warn("Could not carry over " + LegacyFileName + "; default settings are used. " + e.Message);
            }
            catch (System.UnauthorizedAccessException e)
            {
                // Covers missing file permissions. The message is the same as for IOException, so
                // the log reads alike for both causes.
                Log.Warn("Could not carry over " + LegacyFileName + "; default settings are used. " + e.Message);
            }
        }

        /// <summary>
        /// Opens the settings file and binds every entry. Each value comes from the file if the key
        /// exists there, otherwise the default is written. A second call creates a new ConfigFile
        /// and replaces every field with fresh entry objects, so references taken earlier keep the
        /// old ones.
        /// </summary>
        public static void Init()
        {
            string path = System.IO.Path.Combine(Paths.ConfigPath, FileName);
            // Must come before the ConfigFile constructor. When no file exists, the constructor
            // writes one at once; migrating afterwards would find the new file and skip the copy.
            MigrateLegacyFile(path);
            // The second argument makes BepInEx save the file immediately when none exists yet.
            file = new ConfigFile(path, true);

            // The overload is chosen by the type of the default. true selects the bool version
            // without a range, 3f the float version and 7 the int version with min and max.
            UnlockRecipesImmediately = Bind("1 - General", "UnlockRecipesImmediately", true,
                "Show this mod's recipes in the crafting stations from the start. If false they unlock when you first pick up an ingredient.");
            PerkChoiceOnChests = Bind("1 - General", "PerkChoiceOnChests", true,
                "[Host] Whoever opens a loot chest (host or connected player) picks one of three powerups instead of receiving a random one. " +
                "Players with an older mod version get the random one.");
            VerboseLogging = Bind("1 - General", "VerboseLogging", false,
                "Write item tables, recipes and spawn positions to BepInEx/LogOutput.log.");

            // The three world-generation entries share the range 1-20. Their description states
            // the host behaviour, but syncing is not done here.
            BossShrineMultiplier = Bind("2 - World Generation", "BossShrineMultiplier", 3f,
                "Number of normal boss shrines (Big Chunk, Gronk, Chief). [Host] The host's value is sent through the lobby and used by every player, so all players generate the same island.", 1f, 20f);
            BattleShrineMultiplier = Bind("2 - World Generation", "BattleShrineMultiplier", 3f,
                "Number of three-mob battle shrines. [Host] The host's value is sent through the lobby and used by every player, so all players generate the same island.", 1f, 20f);
            LootChestMultiplier = Bind("2 - World Generation", "LootChestMultiplier", 3f,
                "Number of loot chests. Coloured Guardian shrines are never changed. [Host] The host's value is sent through the lobby and used by every player, so all players generate the same island.", 1f, 20f);

            // Int range 0-100, so 0 is accepted as a start day.
            AstralStartDay = Bind("3 - Astral Ore", "StartDay", 7,
                "[Host] First day on which Astral Crystals fall from the sky.", 0, 100);
            AstralNodesPerDay = Bind("3 - Astral Ore", "NodesPerDay", 4,
                "[Host] Crystals that land at the start of each day, before Rarity is applied.", 0, 40);
            // Range 0-10. A file value of 0 is kept, and 12 becomes 10.
            AstralRarity = Bind("3 - Astral Ore", "Rarity", 1f,
                "[Host] Multiplier for the number of crystals per day. 0.5 = half as many, 2 = twice as many.", 0f, 10f);
            // Range 0-100, so 0 is accepted here too.
            AstralMaxNodes = Bind("3 - Astral Ore", "MaxNodes", 20,
                "[Host] No new crystals land while this many are still standing.", 0, 100);
            AstralNodeHp = Bind("3 - Astral Ore", "NodeHealth", 2500,
                "[Host] Durability of one crystal. For comparison: an Obamium rock has 1500.", 100, 100000);
            AstralYieldMultiplier = Bind("3 - Astral Ore", "YieldMultiplier", 1f,
                "[Host] Multiplier for the Astral Crystals gained per node (base 4-8).", 0.1f, 10f);
            // Float range 0-1. A file value of 1.5 is clamped to 1.
            VoidiumDropChance = Bind("3 - Astral Ore", "VoidiumDropChance", 0.06f,
                "[Host] Chance that an ordinary enemy drops a Voidium Shard once crystals have started falling.", 0f, 1f);

            ArchetypeShrines = Bind("4 - Mini-Bosses", "SpawnBeaconShrines", true,
                "[Host] Place one beacon-lit, single-use shrine per mini-boss archetype.");
            ArchetypeRaids = Bind("4 - Mini-Bosses", "RaidsEnabled", true,
                "[Host] Periodic raids in which a random archetype hunts the players.");
            // Range 1-200. Raids cannot be set to begin on day 0.
            RaidStartDay = Bind("4 - Mini-Bosses", "RaidStartDay", 10,
                "[Host] First raid day.", 1, 200);
            RaidIntervalDays = Bind("4 - Mini-Bosses", "RaidIntervalDays", 5,
                "[Host] Days between raids.", 1, 100);
            NightSpawnStartDay = Bind("4 - Mini-Bosses", "NightSpawnStartDay", 8,
                "[Host] First night on which an archetype can appear on its own.", 1, 200);
            // Entered as a fraction. The default 0.15 is 15 in 100.
            NightSpawnChance = Bind("4 - Mini-Bosses", "NightSpawnChance", 0.15f,
                "[Host] Chance per night (from NightSpawnStartDay) that one random archetype appears.", 0f, 1f);
            MiniBossHpMultiplier = Bind("4 - Mini-Bosses", "HealthMultiplier", 1f,
                "[Host] Mini-boss health multiplier.", 0.1f, 20f);
            MiniBossDamageMultiplier = Bind("4 - Mini-Bosses", "DamageMultiplier", 1.25f,
                "[Host] Mini-boss damage multiplier (attacks and abilities).", 0.1f, 10f);
            MiniBossAbilityCooldown = Bind("4 - Mini-Bosses", "AbilityCooldownMultiplier", 1f,
                "[Host] Time between mini-boss abilities. Lower = more aggressive.", 0.25f, 5f);
            // The description marks this [All], unlike the host-only entries around it. That tag
            // is only text and changes no behaviour.
            MiniBossScale = Bind("4 - Mini-Bosses", "Scale", 1.45f,
                "[All] Size of a mini-boss relative to the normal monster.", 1f, 3f);

            RaidBossNaturalSpawn = Bind("5 - Raid Boss", "NaturalSpawn", true,
                "[Host] The Void Sovereign also arrives on its own. If false it only comes when a Void Sigil is used.");
            // Starts an entry block that is bound in a different order than the fields are
            // declared. The order of Bind calls does not matter, because each field is set exactly
            // once.
            RaidBossFirstDay = Bind("5 - Raid Boss", "FirstDay", 12,
                "[Host] Night on which the Void Sovereign first arrives by itself.", 1, 500);
            RaidBossIntervalDays = Bind("5 - Raid Boss", "IntervalDays", 10,
                "[Host] Days between natural arrivals.", 1, 500);
            RaidBossHpMultiplier = Bind("5 - Raid Boss", "HealthMultiplier", 1f,
                "[Host] Raid boss health multiplier.", 0.1f, 20f);
            RaidBossDamageMultiplier = Bind("5 - Raid Boss", "DamageMultiplier", 1f,
                "[Host] Raid boss damage multiplier.", 0.1f, 10f);
            // Range 0.05-0.95.
            RaidBossEnrageThreshold = Bind("5 - Raid Boss", "EnrageThreshold", 0.5f,
                "[All] Health fraction at which phase 2 starts. The host decides; clients use it for the marker on the boss bar.", 0.05f, 0.95f);
            RaidBossEnrageSpeed = Bind("5 - Raid Boss", "EnrageAttackSpeed", 1.65f,
                "[All] How much faster the boss attacks in phase 2. The host decides; clients use it for the animation speed.", 1f, 4f);
            // Int range 0-20. 0 is accepted.
            RaidBossMaxMinions = Bind("5 - Raid Boss", "MaxMinions", 5,
                "[Host] Most Voidlings alive at the same time in phase 2.", 0, 20);

            ScalingEnabled = Bind("6 - Progression Scaling", "Enabled", true,
                "[Host] Scale enemies and loot by elapsed days and by the gear tier (0-6) of the living players.");
            // Int range 0-200.
            ScalingStartDay = Bind("6 - Progression Scaling", "StartDay", 6,
                "[Host] Day scaling is added for every day after this one. The game's own difficulty curve stays active underneath.", 0, 200);
            // The per-day and per-tier amounts all share the float range 0-1.
            HpPerDay = Bind("6 - Progression Scaling", "HealthPerDay", 0.02f,
                "[Host] Extra enemy health per day.", 0f, 1f);
            DamagePerDay = Bind("6 - Progression Scaling", "DamagePerDay", 0.01f,
                "[Host] Extra enemy damage per day.", 0f, 1f);
            LootPerDay = Bind("6 - Progression Scaling", "LootPerDay", 0.02f,
                "[Host] Extra enemy loot per day.", 0f, 1f);
            HpPerGearTier = Bind("6 - Progression Scaling", "HealthPerGearTier", 0.06f,
                "[Host] Extra enemy health per gear tier above 2.", 0f, 1f);
            DamagePerGearTier = Bind("6 - Progression Scaling", "DamagePerGearTier", 0.03f,
                "[Host] Extra enemy damage per gear tier above 2.", 0f, 1f);
            LootPerGearTier = Bind("6 - Progression Scaling", "LootPerGearTier", 0.08f,
                "[Host] Extra enemy loot per gear tier above 2.", 0f, 1f);
            // The floor of 1 rejects caps below the unscaled value. For example, a file value of
            // 0.5 becomes 1.
            MaxHpScale = Bind("6 - Progression Scaling", "MaxHealthScale", 2f,
                "[Host] Upper limit of the health scaler.", 1f, 20f);
            MaxDamageScale = Bind("6 - Progression Scaling", "MaxDamageScale", 1.5f,
                "[Host] Upper limit of the damage scaler.", 1f, 10f);
            MaxLootScale = Bind("6 - Progression Scaling", "MaxLootScale", 2f,
                "[Host] Upper limit of the loot scaler.", 1f, 10f);

            // Range 0.05-10. This floor is lower than the one on AbilityDamageMultiplier, which
            // starts at 0.1.
            AbilityCooldownMultiplier = Bind("7 - Legendary Gear", "AbilityCooldownMultiplier", 1f,
                "Multiplier for every weapon ability cooldown below.", 0.05f, 10f);
            AbilityDamageMultiplier = Bind("7 - Legendary Gear", "AbilityDamageMultiplier", 1f,
                "Multiplier for every weapon ability's damage.", 0.1f, 10f);
            CleaverCooldown = Bind("7 - Legendary Gear", "AstralCleaverCooldown", 7f,
                "Seconds between Astral Cleaver energy waves (right click).", 0.5f, 120f);
            ScepterCooldown = Bind("7 - Legendary Gear", "VoidstormScepterCooldown", 11f,
                "Seconds between Voidstorm chain-lightning casts (right click).", 0.5f, 120f);
            EclipseCooldown = Bind("7 - Legendary Gear", "EclipseBladeCooldown", 6f,
                "Seconds between Eclipse Blade rift dashes (right click).", 0.5f, 120f);
            // Floor of 1 second, while the weapon cooldowns go down to 0.5.
            AegisCooldown = Bind("7 - Legendary Gear", "AstralAegisCooldown", 14f,
                "Astral set bonus: seconds between shield bursts.", 1f, 300f);
            // Range 0-1000. 0 is accepted.
            AegisShield = Bind("7 - Legendary Gear", "AstralAegisShield", 60f,
                "Astral set bonus: damage absorbed by one shield burst.", 0f, 1000f);
            AegisNovaDamage = Bind("7 - Legendary Gear", "AstralAegisNovaDamage", 150f,
                "Astral set bonus: damage dealt to enemies around you by the burst.", 0f, 10000f);
            // Range 0-1.
            SurgeLifesteal = Bind("7 - Legendary Gear", "AstralSurgeLifesteal", 0.03f,
                "Astral set bonus: fraction of critical-hit damage returned as health.", 0f, 1f);
            SurgeSpeed = Bind("7 - Legendary Gear", "AstralSurgeSpeed", 0.3f,
                "Astral set bonus: extra movement speed after a critical hit.", 0f, 2f);
            SurgeDuration = Bind("7 - Legendary Gear", "AstralSurgeDuration", 3f,
                "Astral set bonus: seconds the speed surge lasts.", 0f, 60f);
            // Range 5-3600 seconds.
            PhoenixCooldown = Bind("7 - Legendary Gear", "PhoenixEmberCooldown", 180f,
                "Seconds before the Phoenix Ember charm can save you again (each extra stack shortens it by 15%).", 5f, 3600f);
            // Bound last in this section, although its field is declared after PhoenixCooldown.
            // The order of binding does not affect the file keys.
            WyrmfangCooldown = Bind("7 - Legendary Gear", "WyrmfangCooldown", 9f,
                "Seconds between Wyrmfang Tidebreaker casts (right click).", 0.5f, 120f);

            // The visual switches are bool entries, so any true/false value from the file is taken
            // without range handling.
            ShowCooldownHud = Bind("8 - Audio and Visuals", "ShowCooldownHud", true,
                "Show the ability cooldown indicator at the bottom centre of the screen.");
            ShowFloatingText = Bind("8 - Audio and Visuals", "ShowFloatingText", true,
                "Show coloured status texts (RESIST, SLOWED, AEGIS...) in the world.");
            ShowBanners = Bind("8 - Audio and Visuals", "ShowBanners", true,
                "Show cinematic announcement banners.");
            // Range 0-2.
            ParticleDensity = Bind("8 - Audio and Visuals", "ParticleDensity", 1f,
                "Amount of particles used by this mod. Lower it on slow machines.", 0f, 2f);
            EffectVolume = Bind("8 - Audio and Visuals", "EffectVolume", 0.8f,
                "Volume of this mod's sound effects, on top of the game's volume.", 0f, 1f);
            ScreenShake = Bind("8 - Audio and Visuals", "ScreenShake", 1f,
                "Strength of screen shake caused by this mod (the game's own camera-shake option still applies).", 0f, 1f);

            // Bool with no range. The section name starts with "10", yet it is bound before
            // section "9" further down.
            AutoSaveOnNewDay = Bind("10 - Saves", "AutoSaveOnNewDay", true,
                "[Host] Save automatically at the start of every day. " +
                "Only for a match that already has a save slot (it was loaded, or saved once from the pause menu).");
            // Int range 1-200.
            MaxSaveSlots = Bind("10 - Saves", "MaxSlots", 20,
                "[Host] Most save slots kept in the Continue screen. A new world cannot be saved while all are used.", 1, 200);
            // Range 1-30 seconds.
            SnapshotTimeoutSeconds = Bind("10 - Saves", "SnapshotTimeoutSeconds", 4f,
                "[Host] How long a save waits for the other players to send their state. A player who does not answer in time keeps their last known state.", 1f, 30f);
            RestoreGraceSeconds = Bind("10 - Saves", "RestoreGraceSeconds", 3f,
                "[Host] Seconds without any damage after a saved world has been restored.", 0f, 30f);
            // Range 15-600 seconds.
            SnapshotPushSeconds = Bind("10 - Saves", "SnapshotPushSeconds", 60f,
                "Seconds between the automatic player state updates every player sends to the host, so a player who leaves keeps their progress.", 15f, 600f);
            // Range 10-600 seconds. The path named in the description is only text here.
            ClientAutoSaveSeconds = Bind("10 - Saves", "ClientAutoSaveSeconds", 30f,
                "Seconds between automatic writes of your own progress file (BepInEx/config/MuckAscendant/ClientSaves/<WorldCode>.json) while a world code is active. It is also written on every world save and when you leave or quit.", 10f, 600f);
            // Range 0-30. 0 is accepted.
            ClientRestoreDelaySeconds = Bind("10 - Saves", "ClientRestoreDelaySeconds", 3f,
                "Seconds after spawning before your progress file for the active world code is restored.", 0f, 30f);

            // Bool entry in section "11 - Post-Game".
            PostGameEnabled = Bind("11 - Post-Game", "Enabled", true,
                "[Host] Endless Ascendant Mode. The ship's wheel offers a choice between setting sail and staying on Muck, and after Bob falls the crew can return to the island instead of ending the run. If false the ending is unchanged.");
            // Int range 1-999.
            MaxAscension = Bind("11 - Post-Game", "MaxAscension", 50,
                "[Host] Highest ascension level. Every voyage completed and every Ender Bob slain raises it by one.", 1, 999);
            // The ascension amounts share the float range 0-5, except NightSpawnPerAscension,
            // which stays within 0-1.
            AscensionHealth = Bind("11 - Post-Game", "HealthPerAscension", 0.2f,
                "[Host] Extra enemy health per ascension level, on top of progression scaling.", 0f, 5f);
            AscensionDamage = Bind("11 - Post-Game", "DamagePerAscension", 0.1f,
                "[Host] Extra enemy damage per ascension level, on top of progression scaling.", 0f, 5f);
            AscensionLoot = Bind("11 - Post-Game", "LootPerAscension", 0.15f,
                "[Host] Extra enemy loot per ascension level, on top of progression scaling.", 0f, 5f);
            AscensionNightSpawn = Bind("11 - Post-Game", "NightSpawnPerAscension", 0.05f,
                "[Host] Extra chance per ascension level that a mini-boss walks the night (added to NightSpawnChance, at most 75%).", 0f, 1f);
            // Range 3-60 seconds.
            ReturnSeconds = Bind("11 - Post-Game", "ReturnSeconds", 12f,
                "[Host] How long the sea takes to recede when the crew returns to Muck.", 3f, 60f);
            // Range 0-30. 0 is accepted.
            DecisionDelaySeconds = Bind("11 - Post-Game", "DecisionDelaySeconds", 4f,
                "[Host] Seconds between Bob's fall and the host's choice to return or sail home.", 0f, 30f);
            // Starts section "12 - Ender Bob".
            EnderBobNaturalSpawn = Bind("12 - Ender Bob", "NaturalSpawn", true,
                "[Host] In Endless Ascendant Mode Ender Bob also arrives on its own at nightfall. If false it only comes when an Abyssal Horn is blown.");
            // Int range 0-100.
            EnderBobFirstDelayDays = Bind("12 - Ender Bob", "FirstDelayDays", 2,
                "[Host] Days after entering Endless Ascendant Mode before Ender Bob first arrives by itself.", 0, 100);
            EnderBobIntervalDays = Bind("12 - Ender Bob", "IntervalDays", 5,
                "[Host] Days between natural arrivals.", 1, 100);
            // Range 0.1-50, wider than the other health multipliers, which stop at 20.
            EnderBobHpMultiplier = Bind("12 - Ender Bob", "HealthMultiplier", 2.5f,
                "[Host] Ender Bob health relative to the Bob fought at sea, before ascension and progression scaling.", 0.1f, 50f);
            EnderBobDamageMultiplier = Bind("12 - Ender Bob", "DamageMultiplier", 1.3f,
                "[Host] Ender Bob damage multiplier (attacks and abilities).", 0.1f, 10f);
            // Range 0.5-2. This is the only scale setting here that allows values below 1.
            EnderBobScale = Bind("12 - Ender Bob", "Scale", 1.15f,
                "[Host] Size of Ender Bob relative to Bob.", 0.5f, 2f);
            // Range 1-4.
            EnderBobEnrageSpeed = Bind("12 - Ender Bob", "EnrageAttackSpeed", 1.5f,
                "[Host] How much faster Ender Bob attacks in its last phase.", 1f, 4f);
            // Int range 0-20.
            EnderBobMaxMinions = Bind("12 - Ender Bob", "MaxMinions", 6,
                "[Host] Most Enderlings alive at the same time in the last phase.", 0, 20);

            // Bound in Init after the sections numbered 10-12.
            DebugToolsEnabled = Bind("9 - Developer Tools", "Enabled", false,
                "Enable the testing panel and the chat command /ascendant_debug (spawn bosses, grant gear, change the day). Spawning needs host rights.");
            // Uses file.Bind directly with the string-description overload, since no helper takes
            // a KeyCode. The default is F8, and there is no range.
            DebugKey = file.Bind("9 - Developer Tools", "ToggleKey", KeyCode.F8,
                "Key that opens the panel: the world code and progress saving for every player, plus the test tools for the host when Enabled is true.");
        }

        /// <summary>
        /// Re-reads the file into the entries already bound and keeps the same ConfigEntry objects,
        /// so code that holds them sees the new values. It needs Init first, because file is null
        /// before that.
        /// </summary>
        public static void Reload()
        {
            file.Reload();
        }

        /// <summary>
        /// Bool helper. It passes the text as a plain description, with no AcceptableValueRange.
        /// </summary>
        private static ConfigEntry<bool> Bind(string section, string key, bool value, string text)
        {
            return file.Bind(section, key, value, text);
        }

        /// <summary>
        /// Float helper. It wraps the text in a ConfigDescription with AcceptableValueRange(min,
        /// max), which brings out-of-range values back into range.
        /// </summary>
        private static ConfigEntry<float> Bind(string section, string key, float value, string text, float min, float max)
        {
            return file.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Int counterpart of the float helper, with the same range handling for whole numbers.
        /// </summary>
        private static ConfigEntry<int> Bind(string section, string key, int value, string text, int min, int max)
        {
            return file.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<int>(min, max)));
        }
    }
}
