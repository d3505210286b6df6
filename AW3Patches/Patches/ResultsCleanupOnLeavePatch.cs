/*
 * Runs before GameManager.LeaveRoom. It stops every coroutine started on that GameManager. When
 * the Results panel is still showing, it also destroys the rows under playerResultsParentTF and
 * hides the panel, all before LeaveRoom's own body runs.
 */
using HarmonyLib;
using Martian;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Stops GameManager's own running coroutines (such as the Results screen's showResults() and
    /// startCountdown()/slowPhotonUpdate()) when GameManager.LeaveRoom() is called, before the scene changes.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.LeaveRoom))]
    internal static class ResultsCleanupOnLeavePatch
    {
        private static void Prefix(GameManager __instance)
        {
            CrashSafeLog.Write("ResultsCleanupOnLeavePatch: LeaveRoom() called - stopping GameManager coroutines before the scene change, instead of leaving any (showResults(), startCountdown()/slowPhotonUpdate()) mid-flight");
            // StopAllCoroutines halts only coroutines started on this GameManager; coroutines
            // hosted by the plugin or other objects keep running.
            __instance.StopAllCoroutines();

            // If the Results panel is still active, destroy the result rows it built and deactivate the panel
            // instead of leaving a half-applied display behind.
            if (ResultsScreen.s != null && ResultsScreen.s.mainPanel != null && ResultsScreen.s.mainPanel.activeSelf)
            {
                CrashSafeLog.Write("ResultsCleanupOnLeavePatch: Results panel also still active - cleaning up before the scene change, instead of leaving showResults()'s panel/rows in their mid-display state");
                // A missing rows parent skips only the row cleanup; the panel is still hidden.
                if (ResultsScreen.s.playerResultsParentTF != null)
                {
                    mgExtensions.DestroyChildren(ResultsScreen.s.playerResultsParentTF);
                }
                ResultsScreen.s.mainPanel.SetActive(false);
            }
        }
    }
}
