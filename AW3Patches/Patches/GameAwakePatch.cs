/*
 * Harmony postfix on Game.Awake that replaces the displayed version with a fixed value, then logs
 * the game version, play mode and level flag.
 */
using HarmonyLib;
using Martian;

namespace AW3Patches.Patches {
    [HarmonyPatch(typeof(Game), "Awake")]
    internal static class GameAwakePatch {
        /// <summary>
        /// Harmony calls this by name after Awake returns, passing the awakened Game as __instance.
        /// </summary>
        private static void Postfix(Game __instance) {
            // This overwrites whatever Game.Awake assigned. Only the displayed version changes
            // here.
            Game.displayVersion = VersionInfo.HardcodedDisplayVersion;
            Plugin.Logger.LogInfo($"GameAwakePatch.Postfix ran - gameVersion={Game.gameVersion}, displayVersion={Game.displayVersion}, playMode={Game.playMode}, isPlayLevel={__instance.isPlayLevel}");
        }
    }
}
