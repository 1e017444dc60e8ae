/*
 * Schedules the host's own encounters each frame in survival mode. After a short delay it retries
 * shrine placement, on each new day it may start a raid, and once per night it rolls for a night
 * spawn. The day, night and shrine bookkeeping is saved and restored through SaveHooks and cleared
 * when a session starts. Both spawn paths go through SpawnNearPlayer, which picks a random living
 * player and hands a nearby point to EliteSpawner. Clients do nothing, since Update returns unless
 * this is the host in game.
 */
using MuckAscendant.Core;
using MuckAscendant.Systems;
using MuckAscendant.Systems.PostGame;
using MuckAscendant.Systems.Save;
using MuckAscendant.UI;
using UnityEngine;

namespace MuckAscendant.Bosses
{
    /// <summary>
    /// Host-side scheduler for the mod's own encounters:
    /// shrines at session start, a raid on a fixed clock, chance-based night spawns.
    /// </summary>
    public sealed class EncounterDirector : MonoBehaviour
    {
        private const float ShrineDelay = 4f; // let the world and its bases load first
        private const float RaidMinDistance = 28f;
        private const float RaidMaxDistance = 45f;

        private float playTime;
        private int shrineAttempts;
        private bool shrinesDone;
        private int lastDay;
        private int lastNight; // highest day whose night check already ran

        private void Awake()
        {
            Session.Starting += ResetState;
            SaveHooks.Register("encounters", CaptureSave, RestoreSave);
        }

        private JsonObject CaptureSave()
        {
            return new JsonObject()
                .Set("lastDay", lastDay)
                .Set("lastNight", lastNight)
                .Set("shrinesDone", shrinesDone);
        }

        private void RestoreSave(JsonObject data)
        {
            // Negative saved values are raised to zero.
            lastDay = Mathf.Max(0, data.Int("lastDay", 0));
            lastNight = Mathf.Max(0, data.Int("lastNight", 0));
            // A restored save never places shrines again, whatever the saved flag says.
            shrinesDone = true;
        }

        private void ResetState()
        {
            playTime = 0f;
            shrineAttempts = 0;
            shrinesDone = false;
            lastDay = lastNight = 0;
        }

        private void Update()
        {
            if (!Session.IsHost || !Session.InGame) return;
            if (SaveSession.Restoring) return; // the save's mobs carry the bosses
            if (GameManager.gameSettings.gameMode != GameSettings.GameMode.Survival) return;

            playTime += Time.deltaTime;

            // Attempt n runs once playTime passes 4 + 3n seconds: at 4, then 7, then 10, and so
            // on.
            if (!shrinesDone && playTime > ShrineDelay + shrineAttempts * 3f) PlaceShrines();

            var day = Session.Day;
            // Only one OnNewDay runs per frame; if the day jumps by several, the skipped days
            // never get a raid check.
            if (day > lastDay)
            {
                lastDay = day;
                OnNewDay(day);
            }
            // The night spawn comes a little into the night.
            if (day > lastNight && DayCycle.time > 0.55f && DayCycle.time < 0.95f)
            {
                lastNight = day;
                OnNight(day);
            }
        }

        private void PlaceShrines()
        {
            shrineAttempts++;
            // Done when shrines are disabled, at least one was placed, or after ten tries (the
            // tenth runs past about 31 seconds).
            shrinesDone = !ModConfig.ArchetypeShrines.Value || ArchetypeShrines.PlaceAll() > 0 || shrineAttempts >= 10;
        }

        private static void OnNewDay(int day)
        {
            var start = ModConfig.RaidStartDay.Value;
            // Raids fall on the start day and every interval after it, e.g. start 5 with interval
            // 3 gives days 5, 8, 11.
            if (!ModConfig.ArchetypeRaids.Value || day < start || (day - start) % ModConfig.RaidIntervalDays.Value != 0) return;

            var boss = Archetypes.RandomMiniBoss();
            // If no player or point is found, nothing is announced and that day's raid is lost,
            // because lastDay has already moved on.
            if (!SpawnNearPlayer(boss)) return;

            ServerSend.SendChatMessage(-1, "", "<color=red>RAID! " + boss.ColoredName + " <color=red>is hunting you! (Day " + day + ")");
            Banners.Everyone("Raid: " + boss.Name, boss.Warning, boss.Tint, 7f);
        }

        private static void OnNight(int day)
        {
            // The endless bonus raises the chance, capped at 75% unless the configured chance is higher.
            var chance = Mathf.Min(Mathf.Max(ModConfig.NightSpawnChance.Value, 0.75f),
                ModConfig.NightSpawnChance.Value + EndlessMode.NightSpawnBonus);
            // Example: a configured 0.3 with bonus 0.6 gives min(0.75, 0.9) = 0.75, while a
            // configured 0.8 keeps 0.8 as its cap.
            if (day < ModConfig.NightSpawnStartDay.Value || Random.value >= chance) return;

            var boss = Archetypes.RandomMiniBoss();
            if (!SpawnNearPlayer(boss)) return;

            ServerSend.SendChatMessage(-1, "", boss.ColoredName + " <color=orange>walks the night...");
            Banners.Everyone(boss.Name, boss.Warning, boss.Tint, 5f);
        }

        // Far enough to arrive as a threat, near enough not to be a wait.
        public static bool SpawnNearPlayer(ArchetypeDef def)
        {
            var player = GameRefs.RandomLivingPlayer();
            if (player == null) return false;
            // The 28 to 45 ring is tried first, then a wider 5 to 200 ring.
            if (!GameRefs.TryFindSpawnPoint(player.transform.position, RaidMinDistance, RaidMaxDistance, out var at)
                && !GameRefs.TryFindSpawnPoint(player.transform.position, 5f, 200f, out at)) return false;
            // Spawn returns -1 when this is not the host or anything it needs is missing.
            return EliteSpawner.Spawn(def, at) >= 0;
        }
    }
}
