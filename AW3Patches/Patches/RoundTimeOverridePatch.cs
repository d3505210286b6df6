using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    // Dev-only: overwrites both totalTimePerRound and editorTimePerRound with
    // the configured number of seconds so rounds end quickly. Disabled by
    // default in config.
    [HarmonyPatch(typeof(GameData), "Awake")]
    internal static class RoundTimeOverridePatch
    {
        /// <summary>
        /// GameData.Awake is also patched by TestServerOverridePatch; the two patches set different
        /// fields, so their order does not matter.
        /// </summary>
        private static void Postfix(GameData __instance)
        {
            if (!Plugin.RoundTimeOverrideEnabled.Value)
            {
                return;
            }

            if (__instance.settings == null)
            {
                Plugin.Logger.LogWarning("RoundTimeOverridePatch: RoundTimeOverrideEnabled is on, but GameData.settings is null - nothing to override.");
                return;
            }

            // The configured value is used as is, so zero or a negative number goes straight into
            // both fields.
            double seconds = Plugin.RoundTimeOverrideSeconds.Value;

            // Both fields are set, so editor rounds and normal rounds both end after the same
            // number of seconds.
            __instance.settings.totalTimePerRound = seconds;
            __instance.settings.editorTimePerRound = seconds;

            Plugin.Logger.LogInfo("RoundTimeOverridePatch: round time overridden to " + seconds + "s for faster repro of the abrupt-exit bug (§7)");
        }
    }
}
