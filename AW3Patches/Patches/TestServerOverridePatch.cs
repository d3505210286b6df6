using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    // Test-server mode: redirects game traffic by overwriting
    // GameData.settings.host with the configured test host.
    //
    // Never enable outside a deliberate playtest. Disabled by default in
    // config.
    [HarmonyPatch(typeof(GameData), "Awake")]
    internal static class TestServerOverridePatch
    {
        /// <summary>
        /// This runs after Awake has filled in settings, so the host written here replaces the
        /// value Awake set.
        /// </summary>
        private static void Postfix(GameData __instance)
        {
            if (!Plugin.UseTestServer.Value)
            {
                return;
            }

            if (__instance.settings == null)
            {
                Plugin.Logger.LogWarning("TestServerOverridePatch: UseTestServer is on, but GameData.settings is null - nothing to override.");
                return;
            }

            // The configured host is not checked; an empty or malformed value is still written to
            // settings.host.
            string testHost = Plugin.TestServerHost.Value;
            __instance.settings.host = testHost;

            Plugin.Logger.LogInfo("TestServerOverridePatch: TEST SERVER MODE ON - GameData.settings.host redirected to \"" + testHost + "\"");
        }
    }
}
