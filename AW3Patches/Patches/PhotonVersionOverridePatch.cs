using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Optional runtime Photon version override, on by default. The baked-in
    /// GameData.settings.photonVersion is always logged.
    /// </summary>
    [HarmonyPatch(typeof(GameData), "Awake")]
    internal static class PhotonVersionOverridePatch
    {
        private static void Postfix(GameData __instance)
        {
            // logged so a game update that changes it shows up in the log
            if (__instance.settings != null)
                Plugin.Logger.LogInfo("PhotonVersionOverridePatch: baked-in GameData.settings.photonVersion = \"" +
                                      __instance.settings.photonVersion + "\"");

            // The baked-in value is logged even when the override is off.
            if (!Plugin.HardcodedPhotonVersionEnabled.Value)
                return;

            if (__instance.settings == null)
            {
                Plugin.Logger.LogWarning("PhotonVersionOverridePatch: HardcodedPhotonVersionEnabled is on, but GameData.settings is null - nothing to override.");
                return;
            }

            string forcedPhotonVersion = Plugin.HardcodedPhotonVersion.Value;

            // Applied right after Awake, so anything that later reads settings.photonVersion sees
            // the configured string instead of the baked-in one.
            __instance.settings.photonVersion = forcedPhotonVersion;
            Plugin.Logger.LogInfo("PhotonVersionOverridePatch: PHOTON VERSION OVERRIDE ON - GameData.settings.photonVersion forced to \"" + forcedPhotonVersion + "\"");
        }
    }
}
