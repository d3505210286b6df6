/*
 * CrashSafeLog writes timestamped, thread-tagged lines both to the BepInEx logger and, one append
 * per line, to ExitCrashDiagnostic.log beside the plugin assembly. It is gated by the
 * ExitCrashDiagnosticsEnabled setting. UnityLogMirror forwards Unity's logMessageReceived events
 * into that same writer. The remaining Harmony patches only record breadcrumbs around
 * GameManager.startClock, LeaveRoom, OnLeftRoom, Game.beginNextRound, mgNetPlayer.kickPlayer and
 * each resume of the showResults coroutine. They do not change the game's behaviour.
 */
using System;
using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches {
    // Appends each line to ExitCrashDiagnostic.log as soon as it is written, so the evidence survives
    // an abrupt process exit.
    internal static class CrashSafeLog {
        /// <summary>
        /// The path is computed once, when the type is first used. If locating the assembly throws,
        /// the bare file name is used instead, which resolves against the process's working
        /// directory.
        /// </summary>
        private static readonly string LogFilePath = BuildLogFilePath();
        private static readonly object WriteLock = new object();

        private static string BuildLogFilePath() {
            try {
                string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                return System.IO.Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, "ExitCrashDiagnostic.log");
            } catch {
                return "ExitCrashDiagnostic.log";
            }
        }

        internal static void Init() {
            // The "o" format writes a round-trip ISO 8601 UTC timestamp, which separates sessions
            // within the single append-only file.
            Write("==== Session start " + System.DateTime.UtcNow.ToString("o") + " ====");
        }

        internal static void Write(string message) {
            // While the config entry is still null (not yet bound), writes go through. Once it is
            // bound and false, every message is dropped from both outputs.
            if (Plugin.ExitCrashDiagnosticsEnabled != null && !Plugin.ExitCrashDiagnosticsEnabled.Value) return;
            // Lines take the form "[HH:mm:ss.fff][T<managed thread id>] message" with UTC time, so
            // interleaved output from different threads can be told apart.
            string line = "[" + System.DateTime.UtcNow.ToString("HH:mm:ss.fff") + "][T" +
                System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "] " + message;
            // Each output has its own empty catch, so a logger failure does not stop the file
            // write, and no logging error reaches the patched game code.
            try { Plugin.Logger.LogInfo(line); } catch { }
            try {
                // The lock serialises appends from threads in this process. AppendAllText opens,
                // writes and closes the file for every line, so nothing waits in a process-side
                // buffer if the process ends abruptly.
                lock (WriteLock) {
                    System.IO.File.AppendAllText(LogFilePath, line + System.Environment.NewLine);
                }
            } catch { }
        }
    }

    // Mirrors ordinary Unity log messages (Application.logMessageReceived) into ExitCrashDiagnostic.log so
    // BepInEx/Unity/game's own logging is captured, not just the patcher's own explicit CrashSafeLog.Write calls.
    // Only installed when Plugin.ExitCrashDiagnosticsEnabled is on.
    internal static class UnityLogMirror {
        private static bool _installed;

        internal static void Install() {
            // The flag keeps repeated Install calls from subscribing the handler more than once.
            if (_installed) return;
            _installed = true;
            Application.logMessageReceived += OnUnityLog;
            CrashSafeLog.Write("UnityLogMirror installed");
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type) {
            CrashSafeLog.Write($"[UnityLog:{type}] {condition}");
            // Stack traces are written only for errors and exceptions, which keeps ordinary log
            // lines to a single entry.
            if (type == LogType.Exception || type == LogType.Error) {
                CrashSafeLog.Write($"[UnityLog:StackTrace] {stackTrace}");
            }
        }
    }

    // Diagnostic breadcrumbs. Observation-only Harmony postfix/prefix.

    // Counts how many times startClock() gets called over the process's lifetime.
    [HarmonyPatch(typeof(GameManager), "startClock")]
    internal static class StartClockDiagnosticPatch {
        private static int _callCount = 0;

        private static void Prefix() {
            // The counter is static and never reset, so the number counts calls across every match
            // in the process. Interlocked keeps each number unique.
            int n = System.Threading.Interlocked.Increment(ref _callCount);
            CrashSafeLog.Write($"GameManager.startClock() call #{n} for this process - " +
                "about to start startCountdown()+slowPhotonUpdate() (any prior instance keeps running; it " +
                "only stops on full Photon disconnect, never on a round ending)");
        }
    }

    // Breadcrumbs on the GameManager/network paths for the abrupt-exit-after-a-round bug.
    [HarmonyPatch(typeof(GameManager), "LeaveRoom")]
    internal static class LeaveRoomDiagnosticPatch {
        private static void Prefix(GameManager __instance, bool doSwitchTeam) {
            // The object cast makes this a plain reference null check on the room, which is read
            // in the prefix before LeaveRoom changes anything.
            string roomName = (object)PhotonNetwork.room != null ? PhotonNetwork.room.Name : "null";
            CrashSafeLog.Write($"GameManager.LeaveRoom(doSwitchTeam={doSwitchTeam}) ENTER - " +
                $"leavingRoom={__instance.leavingRoom}, PhotonNetwork.room={roomName}, " +
                $"PhotonNetwork.connected={PhotonNetwork.connected}, isMasterClient={PhotonNetwork.isMasterClient}");
        }

        private static void Postfix(GameManager __instance, bool doSwitchTeam) {
            // Harmony runs this postfix only when LeaveRoom returns normally, so an ENTER line
            // with no matching EXIT marks a throw. Comparing leavingRoom with the ENTER line shows
            // what the call changed.
            CrashSafeLog.Write($"GameManager.LeaveRoom(doSwitchTeam={doSwitchTeam}) EXIT (synchronous part " +
                $"returned without throwing) - leavingRoom={__instance.leavingRoom}");
        }
    }

    [HarmonyPatch(typeof(GameManager), "OnLeftRoom")]
    internal static class OnLeftRoomDiagnosticPatch {
        private static void Postfix() {
            CrashSafeLog.Write("GameManager.OnLeftRoom() fired (Photon confirmed the room was actually left)");
        }
    }

    [HarmonyPatch(typeof(Game), "beginNextRound")]
    internal static class BeginNextRoundDiagnosticPatch {
        private static void Postfix() {
            CrashSafeLog.Write("Game.beginNextRound() EXIT (completed without throwing)");
        }
    }

    [HarmonyPatch(typeof(mgNetPlayer), "kickPlayer")]
    internal static class KickPlayerDiagnosticPatch {
        private static void Prefix(mgNetPlayer __instance) {
            // The name logged is the Unity object's name of the player being kicked.
            CrashSafeLog.Write($"mgNetPlayer.kickPlayer() called on \"{__instance.name}\" - " +
                "likely from a slowPhotonUpdate() inactivity check");
        }
    }

    // showResults() is a coroutine - Harmony's plain Postfix would only see the coroutine being created,
    // not steps between waits. Patch its MoveNext() state machine directly instead.
    [HarmonyPatch]
    internal static class ShowResultsCoroutineDiagnosticPatch {
        /// <summary>
        /// The count covers every MoveNext call of every showResults run in the process, not just
        /// one run.
        /// </summary>
        private static int _resumeCount = 0;

        private static System.Reflection.MethodBase TargetMethod() {
            // AccessTools.EnumeratorMoveNext resolves the MoveNext of the enumerator type that
            // showResults returns, so the prefix and postfix fire on each resume rather than once
            // at creation.
            return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(GameManager), "showResults"));
        }

        private static void Prefix() {
            int n = System.Threading.Interlocked.Increment(ref _resumeCount);
            string roomName = (object)PhotonNetwork.room != null ? PhotonNetwork.room.Name : "null";
            // A null GameManager.s is reported as leavingRoom=false.
            bool leaving = GameManager.s != null && GameManager.s.leavingRoom;
            CrashSafeLog.Write($"GameManager.showResults() coroutine RESUME #{n} - leavingRoom={leaving}, " +
                $"PhotonNetwork.room={roomName}, PhotonNetwork.connected={PhotonNetwork.connected}");
        }

        private static void Postfix(bool __result) {
            // A false __result means the coroutine has reached its end and will not be resumed
            // again.
            CrashSafeLog.Write($"GameManager.showResults() coroutine MoveNext() returned (still running={__result})");
        }
    }
}
