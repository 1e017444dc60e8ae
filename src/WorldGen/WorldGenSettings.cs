using System;
using System.Globalization;
using MuckAscendant.Core;
using UnityEngine;

namespace MuckAscendant.WorldGen;

/// <summary>
/// Per-world shrine and loot multipliers.
///
/// <para>
/// Once a world's values have been set they apply to this client; otherwise its own config values are used.
/// </para>
/// </summary>
public static class WorldGenSettings
{
    /// <summary>
    /// The world's values stay in effect until the session ends.
    /// </summary>
    static bool overridden;
    static float boss, battle, chest;

    /// <summary>The multipliers in effect: the world's values when set, otherwise this client's config.</summary>
    public static float BossShrines => overridden ? boss : ModConfig.BossShrineMultiplier.Value;
    public static float BattleShrines => overridden ? battle : ModConfig.BattleShrineMultiplier.Value;
    public static float LootChests => overridden ? chest : ModConfig.LootChestMultiplier.Value;
    public static bool Overridden => overridden;

    public static void Init() => Session.Ended += Clear;

    public static void Set(float bossShrines, float battleShrines, float lootChests)
    {
        overridden = true;
        // Only the world's values are clamped to 1–20: Set(0.5, 25, 3) stores 1, 20, 3. Config
        // values pass through unchanged.
        boss = Mathf.Clamp(bossShrines, 1f, 20f);
        battle = Mathf.Clamp(battleShrines, 1f, 20f);
        chest = Mathf.Clamp(lootChests, 1f, 20f);
    }

    public static void Clear() => overridden = false;

    /// <summary>Text form of the three multipliers; reproduces each multiplier exactly.</summary>
    public static string Encode(float bossShrines, float battleShrines, float lootChests)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        // Invariant culture keeps '.' as the decimal point, so ';' is never part of a number. For
        // example, 1.5, 2, 3 gives "1.5;2;3".
        return bossShrines.ToString("R", culture) + ";"
            + battleShrines.ToString("R", culture) + ";"
            + lootChests.ToString("R", culture);
    }

    public static bool TryDecode(string text, out float bossShrines, out float battleShrines, out float lootChests)
    {
        // On false, the outputs may hold partially parsed values or 0, so use them only on true.
        // NaN is rejected; infinity is not, and Set clamps it.
        bossShrines = battleShrines = lootChests = 1f;
        if (string.IsNullOrEmpty(text)) return false;
        string[] parts = text.Split(';');
        CultureInfo culture = CultureInfo.InvariantCulture;
        return parts.Length == 3
            && float.TryParse(parts[0], NumberStyles.Float, culture, out bossShrines) && !float.IsNaN(bossShrines)
            && float.TryParse(parts[1], NumberStyles.Float, culture, out battleShrines) && !float.IsNaN(battleShrines)
            && float.TryParse(parts[2], NumberStyles.Float, culture, out lootChests) && !float.IsNaN(lootChests);
    }
}
