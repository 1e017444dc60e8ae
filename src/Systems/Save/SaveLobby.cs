using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using MuckAscendant.Core;
using MuckAscendant.WorldGen;
using Steamworks;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// What the host tells its lobby before a match: the mod protocol ("ma.protocol"), the save being resumed
    /// ("ma.save") and the world-generation multipliers ("ma.worldgen"); every member adds its plugin version
    /// ("ma.version") as member data.
    /// </summary>
    public static class SaveLobby
    {
        /// <summary>A lobby value, or "" when there is no lobby or no such key.</summary>
        public static string Get(string key)
        {
            Lobby lobby = Current();
            return lobby != null ? lobby.GetData(key) ?? "" : "";
        }

        public static bool TryWorldGen(out float bossShrines, out float battleShrines, out float lootChests)
        {
            return WorldGenSettings.TryDecode(Get("ma.worldgen"), out bossShrines, out battleShrines, out lootChests);
        }

        /// <summary>Names of the lobby's members not on this plugin version, "" when none.</summary>
        public static string MismatchedMembers()
        {
            Lobby lobby = Current();
            if (lobby == null) return "";
            List<string> names = new List<string>();
            foreach (Friend member in lobby.Members)
                if (lobby.GetMemberData(member, "ma.version") != AscendantPlugin.Version)
                    names.Add(SaveSession.Sanitize(member.Name, "Player"));
            return string.Join(", ", names.ToArray());
        }

        static Lobby Current()
        {
            return SteamManager.Instance != null ? SteamManager.Instance.currentLobby : null;
        }

        /// <summary>The host's lobby: protocol, the pending save and the multipliers the island is built with.</summary>
        static void Publish(Lobby lobby)
        {
            JsonObject doc = SaveSession.PendingDoc;
            JsonObject meta = doc != null ? doc.Obj("meta") : null;
            JsonObject saved = doc != null ? doc.Obj("worldGen") : null;
            lobby.SetData("ma.protocol", ModNet.Protocol.ToString(CultureInfo.InvariantCulture));
            if (doc != null) lobby.SetData("ma.save", SaveSession.Sanitize(meta != null ? meta.Str("name", null) : null, SaveSession.PendingSlot));
            lobby.SetData("ma.worldgen", saved != null
                ? WorldGenSettings.Encode(saved.Float("bossShrines", 1f), saved.Float("battleShrines", 1f), saved.Float("lootChests", 1f))
                : WorldGenSettings.Encode(ModConfig.BossShrineMultiplier.Value, ModConfig.BattleShrineMultiplier.Value, ModConfig.LootChestMultiplier.Value));
            lobby.SetMemberData("ma.version", AscendantPlugin.Version);
        }

        /// <summary>
        /// A resumed save's match takes the saved settings before they are sent to the players, so every machine
        /// generates the saved island; the multipliers come through the lobby (SaveSession's Starting).
        /// </summary>
        [HarmonyPatch(typeof(ServerSend), "StartGame")]
        static class StartGamePatch
        {
            static void Prefix(GameSettings settings)
            {
                JsonObject saved = SaveSession.PendingDoc != null ? SaveSession.PendingDoc.Obj("settings") : null;
                if (saved == null || settings == null) return;
                settings.Seed = saved.Int("seed", settings.Seed);
                settings.gameMode = Saved(saved, "gameMode", settings.gameMode);
                settings.friendlyFire = Saved(saved, "friendlyFire", settings.friendlyFire);
                settings.difficulty = Saved(saved, "difficulty", settings.difficulty);
                settings.gameLength = Saved(saved, "gameLength", settings.gameLength);
                Log.Info("Resuming save " + SaveSession.PendingSlot + " with its settings: " + settings + ".");
            }
        }

        /// <summary>A saved enum value, or the current one when the save's number is not a member.</summary>
        static T Saved<T>(JsonObject saved, string key, T current) where T : struct, Enum
        {
            object value = Enum.ToObject(typeof(T), saved.Int(key, Convert.ToInt32(current)));
            return Enum.IsDefined(typeof(T), value) ? (T)value : current;
        }

        /// <summary>The host opened a lobby: it publishes what its match will be and its own version.</summary>
        [HarmonyPatch(typeof(SteamManager), "StartLobby")]
        static class StartLobbyPatch
        {
            static void Postfix(SteamManager __instance)
            {
                if (__instance.currentLobby != null) Log.Guard("Lobby data", () => Publish(__instance.currentLobby));
            }
        }

        /// <summary>A joiner got the host's lobby; its version is set once, not on every later copy.</summary>
        [HarmonyPatch(typeof(SteamManager), "EnterLobby")]
        static class EnterLobbyPatch
        {
            static void Postfix(SteamManager __instance)
            {
                Lobby lobby = __instance.currentLobby;
                if (lobby != null && lobby.GetMemberData(new Friend(SteamClient.SteamId, SteamClient.Name), "ma.version") != AscendantPlugin.Version)
                    lobby.SetMemberData("ma.version", AscendantPlugin.Version);
            }
        }

        /// <summary>Leaving a lobby drops a chosen save, so the next new match is not resumed by surprise.</summary>
        [HarmonyPatch(typeof(SteamManager), "LeaveLobby")]
        static class LeaveLobbyPatch
        {
            static void Prefix(SteamManager __instance)
            {
                // StartLobby leaves first with no lobby open; that must keep the save just chosen.
                if (__instance.currentLobby != null) SaveSession.CancelPending();
            }
        }
    }
}
