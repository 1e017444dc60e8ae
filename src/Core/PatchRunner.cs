using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MuckAscendant.Core
{
    // Applies every Harmony patch class in this assembly one by one, so a single
    // changed game method never takes the whole mod down. Features whose patch
    // failed log it and skip; they are optional spice.
    public static class PatchRunner
    {
        /// <summary>
        /// Holds short type names. Neither this list nor Applied is ever reset, so repeated calls
        /// accumulate.
        /// </summary>
        public static readonly List<string> Failed = new List<string>();

        public static int Applied { get; private set; }

        public static void Apply(Harmony harmony)
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                // Only real patch classes: plain helper classes are skipped.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }
                try
                {
                    // A patch class that patched nothing counts as a failure, not a
                    // silent success: every feature here expects a real target.
                    var patched = harmony.CreateClassProcessor(type).Patch();
                    // Empty or null means no target was found. Throwing routes that case into the
                    // same catch as a real failure.
                    if (patched == null || patched.Count == 0)
                    {
                        throw new MissingMethodException("no target method was patched");
                    }
                    Applied++;
                }
                catch (Exception ex)
                {
                    Failed.Add(type.Name);
                    Log.Error("Harmony patch '" + type.FullName + "' could not be applied, that feature is disabled: " + ex.Message);
                }
            }
            Log.Info("Harmony: " + Applied + " patch classes applied, " + Failed.Count + " failed.");
        }
    }
}
