/*
 * Two Harmony patches tie behaviour to the choose-team panel being active. A postfix on
 * CanvasGame.showChooseTeam starts a ten-second realtime countdown that picks red or blue at
 * random if the panel is still open at the deadline. A prefix on
 * mgNetPlayer.ReceiveProtectedChatMessage skips the method entirely while CanvasGame.s has that
 * panel active.
 */
using System.Collections;
using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches {
    // Picks a random side if the player hasn't chosen one within TimeoutSeconds.
    [HarmonyPatch(typeof(CanvasGame), "showChooseTeam")]
    internal static class ChooseSideTimeoutPatch {
        private const float TimeoutSeconds = 10f;

        private static void Postfix(CanvasGame __instance) {
            // The coroutine runs on the CanvasGame itself, so it stops if that object is destroyed
            // or disabled. Each showChooseTeam call starts its own independent timer.
            __instance.StartCoroutine(AutoChooseAfterTimeout(__instance));
        }

        private static IEnumerator AutoChooseAfterTimeout(CanvasGame instance) {
            float deadline = Time.realtimeSinceStartup + TimeoutSeconds;
            // The loop polls once per frame and exits early once the panel closes or the instance
            // is destroyed (Unity's null check). A player who picks a side before the deadline
            // therefore cancels the auto-pick.
            while (Time.realtimeSinceStartup < deadline) {
                if (instance == null || instance.chooseTeamPanel == null || !instance.chooseTeamPanel.activeSelf) {
                    yield break;
                }
                yield return null;
            }
            // The state is checked again after the deadline, because the panel may have closed
            // during the last frame of the loop.
            if (instance != null && instance.chooseTeamPanel != null && instance.chooseTeamPanel.activeSelf) {
                // Random.value lies in [0, 1], so each team is picked with roughly even odds.
                string team = UnityEngine.Random.value < 0.5f ? "red" : "blue";
                Plugin.Logger.LogInfo($"ChooseSideTimeoutPatch: no side chosen within {TimeoutSeconds}s, auto-picking \"{team}\"");
                instance.chooseTeam(team);
            }
        }
    }

    // Drops incoming chat messages while the choose-side panel is shown.
    [HarmonyPatch(typeof(mgNetPlayer), "ReceiveProtectedChatMessage")]
    internal static class SuppressChatDuringChooseSidePatch {
        private static bool Prefix() {
            bool choosing = CanvasGame.s != null && CanvasGame.s.chooseTeamPanel != null && CanvasGame.s.chooseTeamPanel.activeSelf;
            if (choosing) {
                Plugin.Logger.LogInfo("SuppressChatDuringChooseSidePatch: blocked an incoming chat message while chooseTeamPanel is active");
            }
            // Returning false skips the original receiver, so a blocked message is dropped rather
            // than queued for later.
            return !choosing;
        }
    }
}
