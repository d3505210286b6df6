/*
 * Once started, BeaconLoop wakes every five seconds for the rest of the session. Only when Game.s
 * is in GameState.Started and GameManager.s exists does it publish the rounded average fps and the
 * Photon ping through setMyCustomProp, as invariant-culture strings. A skipped tick does nothing
 * and waits for the next one.
 */
using System.Collections;
using System.Globalization;
using HarmonyLib;
using Martian;
using UnityEngine;
using UnityEngine.Networking;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Periodically publishes the local client's average frame rate and ping as its own custom player
    /// properties while a round is in progress.
    /// </summary>
    internal static class TelemetryBeacon
    {
        private const float IntervalSeconds = 5f;

        /// <summary>
        /// Starts the periodic reporting coroutine if the [Telemetry] TelemetryEnabled setting is on.
        /// </summary>
        internal static void StartIfEnabled()
        {
            // Each call starts another loop, so a second call doubles the publish rate.
            if (!Plugin.TelemetryEnabled.Value || Plugin.Instance == null)
            {
                return;
            }
            // The loop has no exit condition, so it runs until its host object is disabled or
            // destroyed.
            Plugin.Instance.StartCoroutine(BeaconLoop());
        }

        private static IEnumerator BeaconLoop()
        {
            while (true)
            {
                yield return new WaitForSeconds(IntervalSeconds);

                if (Game.s == null)
                {
                    continue;
                }
                // Only while the round is in progress.
                if (Game.s.gameState != GameState.Started)
                {
                    continue;
                }
                if (GameManager.s == null)
                {
                    continue;
                }
                // Without a Framerate instance 0 is sent; otherwise an fpsAvg of 59.6, for
                // example, is sent as "60".
                int fps = (Framerate.s != null) ? Mathf.RoundToInt(Framerate.s.fpsAvg) : 0;
                GameManager.s.setMyCustomProp("fps", fps.ToString(CultureInfo.InvariantCulture));
                GameManager.s.setMyCustomProp("ping", PhotonNetwork.GetPing().ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
