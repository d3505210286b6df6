/*
 * Reads a text script of commands and replays it a configured number of times as a Unity coroutine
 * on the plugin instance. Each command drives the game's login, lobby, garage, team choice, match
 * or logout through its static singletons. The runner waits for the relevant singleton or game
 * state before acting and pauses for a configurable settle time afterwards. Waits that time out
 * only log and let the script continue. Exceptions from game calls made through Invoke are logged
 * rather than ending the run. All progress goes to CrashSafeLog, one entry per command plus
 * iteration start and end markers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches {
    // Runs a script of commands (one per line, blank lines and '#' comments ignored) AutomationLoopCount times.
    internal static class AutomationRunner {
        internal static void StartIfEnabled() {
            if (!Plugin.AutomationEnabled.Value) return;
            Plugin.Logger.LogWarning("AutomationRunner: AUTOMATION MODE ACTIVE - this build will drive its own gameplay automatically. Never distribute a build with this on.");
            Plugin.Instance.StartCoroutine(Run());
        }

        private static IEnumerator Run() {
            // A relative configured path is resolved against the plugin assembly's folder. A
            // missing file only logs and ends the coroutine.
            string scriptPath = ResolveScriptPath(Plugin.AutomationScriptPath.Value);
            if (!File.Exists(scriptPath)) {
                CrashSafeLog.Write("AutomationRunner: script not found at \"" + scriptPath + "\" - automation disabled for this session.");
                yield break;
            }

            List<string> lines = new List<string>();
            // Lines are trimmed before the '#' test, so indented comments are skipped too. The
            // whole file is read once, and every iteration replays this same list.
            foreach (string rawLine in File.ReadAllLines(scriptPath)) {
                string trimmed = rawLine.Trim();
                if (trimmed.Length != 0 && !trimmed.StartsWith("#")) {
                    lines.Add(trimmed);
                }
            }

            // A loop count of zero or less runs no iterations but still logs the completion
            // message.
            int loopCount = Plugin.AutomationLoopCount.Value;
            CrashSafeLog.Write($"AutomationRunner: loaded {lines.Count} command(s) from \"{scriptPath}\", running {loopCount} iteration(s)");
            for (int iteration = 1; iteration <= loopCount; iteration++) {
                CrashSafeLog.Write($"AutomationRunner: ==== iteration {iteration}/{loopCount} starting ====");
                for (int lineNum = 0; lineNum < lines.Count; lineNum++) {
                    // Unity runs a yielded IEnumerator as a nested coroutine, so each command,
                    // including all its waits, finishes before the next line starts. The line
                    // number passed is 1-based within the filtered list, not within the file.
                    yield return RunCommand(iteration, lineNum + 1, lines[lineNum]);
                }
                CrashSafeLog.Write($"AutomationRunner: ==== iteration {iteration}/{loopCount} completed ====");
            }
            CrashSafeLog.Write("AutomationRunner: ALL ITERATIONS COMPLETE");
        }

        private static IEnumerator RunCommand(int iteration, int lineNum, string line) {
            // The line splits at the first space only, so "CHOOSE_TEAM red" gives command
            // CHOOSE_TEAM and argument "red", and an argument may itself contain spaces. The
            // command is matched case-insensitively, while the argument keeps its case.
            string[] parts = line.Split(new char[] { ' ' }, 2);
            string command = parts[0].ToUpperInvariant();
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            CrashSafeLog.Write($"AutomationRunner: [iter {iteration}, line {lineNum}] {line}");

            switch (command) {
                case "LOGIN_GUEST":
                    // If the wait times out, the call is still attempted. Any exception it throws
                    // is caught and logged by Invoke.
                    yield return WaitUntil(() => phpLogin.s != null, 60f, "phpLogin.s");
                    Invoke("LOGIN_GUEST", () => phpLogin.s.playAsGuest());
                    yield return WaitUntil(() => phpLogin.logged, 60f, "phpLogin.logged");
                    yield return HumanSettle();
                    break;

                case "CREATE_ROOM":
                    yield return WaitUntil(() => MainMenu.s != null, 30f, "MainMenu.s");
                    yield return HumanSettle();
                    // int.Parse runs inside the lambda, so a missing or non-numeric argument is
                    // caught and logged by Invoke instead of ending the run.
                    Invoke("CREATE_ROOM", () => MainMenu.s.createRoom(int.Parse(arg)));
                    break;

                case "PICK_VEHICLE":
                    yield return WaitUntil(() => GarageUI.s != null, 30f, "GarageUI.s");
                    yield return HumanSettle();
                    Invoke("PICK_VEHICLE", () => MainMenu.s.loadChosenMap());
                    break;

                case "CHOOSE_TEAM":
                    yield return WaitUntil(() => CanvasGame.s != null && CanvasGame.s.chooseTeamPanel != null && CanvasGame.s.chooseTeamPanel.activeSelf,
                        30f, "CanvasGame.s.chooseTeamPanel active");
                    yield return HumanSettle();
                    Invoke("CHOOSE_TEAM", () => CanvasGame.s.chooseTeam(arg));
                    break;

                case "WAIT_FOR_BATTLE":
                    yield return WaitUntil(() => Game.s != null && Game.s.gameState == GameState.Battle, 30f, "GameState.Battle");
                    yield return HumanSettle();
                    break;

                case "WAIT":
                    // float.Parse is not wrapped by Invoke, so a parse failure here is not caught
                    // and logged the way the other commands' calls are.
                    yield return new WaitForSecondsRealtime(float.Parse(arg));
                    break;

                case "LIST_ROOMS":
                    // This reads and logs the current Photon state and room list immediately,
                    // without waiting for a connection or lobby.
                    RoomInfo[] rooms = PhotonNetwork.GetRoomList();
                    CrashSafeLog.Write($"AutomationRunner: LIST_ROOMS - PhotonNetwork.connected={PhotonNetwork.connected}, " +
                        $"PhotonNetwork.insideLobby={PhotonNetwork.insideLobby}, PhotonNetwork.gameVersion=\"{PhotonNetwork.gameVersion}\", " +
                        $"{rooms.Length} room(s) visible:");
                    foreach (RoomInfo room in rooms) {
                        CrashSafeLog.Write($"AutomationRunner:   room \"{room.Name}\" players={room.PlayerCount}/{room.MaxPlayers}");
                    }
                    break;

                case "LEAVE_ROOM":
                    // Unlike ABORT_ROOM, this checks GameManager.s once without waiting, and it
                    // only waits for the return to the lobby after a leave was attempted.
                    if (GameManager.s != null) {
                        Invoke("LEAVE_ROOM", () => GameManager.s.LeaveRoom(false));
                        yield return WaitUntil(() => phpLogin.logged && MainMenu.s != null, 30f, "back at Lobby (phpLogin.logged && MainMenu.s)");
                        yield return HumanSettle();
                    } else {
                        CrashSafeLog.Write("AutomationRunner: LEAVE_ROOM skipped - GameManager.s is null");
                    }
                    break;

                case "ABORT_ROOM":
                    // The garage is preferred when both singletons exist. The wait for the lobby
                    // below runs even when neither branch acted, and it simply times out after 30
                    // seconds.
                    yield return WaitUntil(() => GarageUI.s != null || GameManager.s != null, 30f, "GarageUI.s or GameManager.s");
                    yield return HumanSettle();
                    if (GarageUI.s != null) {
                        Invoke("ABORT_ROOM (from Garage)", () => GarageUI.s.exitToLobby());
                    } else if (GameManager.s != null) {
                        Invoke("ABORT_ROOM (from match)", () => GameManager.s.LeaveRoom(false));
                    } else {
                        CrashSafeLog.Write("AutomationRunner: ABORT_ROOM skipped - neither GarageUI.s nor GameManager.s is set");
                    }
                    yield return WaitUntil(() => phpLogin.logged && MainMenu.s != null, 30f, "back at Lobby (phpLogin.logged && MainMenu.s)");
                    yield return HumanSettle();
                    break;

                case "LOGOUT":
                    yield return WaitUntil(() => LoginPanel.s != null, 30f, "LoginPanel.s");
                    yield return HumanSettle();
                    // The settle delay runs both before and after logout, because the logout call
                    // itself has no completion condition to wait on.
                    Invoke("LOGOUT", () => phpLogin.logout());
                    yield return HumanSettle();
                    break;

                case "QUIT":
                    CrashSafeLog.Write("AutomationRunner: QUIT - calling Application.Quit()");
                    Application.Quit();
                    break;

                default:
                    CrashSafeLog.Write("AutomationRunner: unknown command \"" + command + "\" - skipped");
                    break;
            }
        }

        /// <summary>
        /// The exception is logged with its label and swallowed, so the calling command continues
        /// with its next wait.
        /// </summary>
        private static void Invoke(string label, Action action) {
            try {
                action();
            } catch (Exception e) {
                CrashSafeLog.Write($"AutomationRunner: {label} threw: {e}");
            }
        }

        private static string ResolveScriptPath(string configuredPath) {
            if (Path.IsPathRooted(configuredPath)) return configuredPath;
            string dir = Path.GetDirectoryName(typeof(AutomationRunner).Assembly.Location);
            return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, configuredPath);
        }

        /// <summary>
        /// The condition is polled once per frame against unscaled real time. With a 30-second
        /// timeout started at realtime 100, it gives up on the first frame after 130. On timeout it
        /// returns normally, so the caller proceeds as if the condition had been met.
        /// </summary>
        private static IEnumerator WaitUntil(Func<bool> condition, float timeoutSeconds, string description) {
            float start = Time.realtimeSinceStartup;
            while (!condition()) {
                if (Time.realtimeSinceStartup - start > timeoutSeconds) {
                    CrashSafeLog.Write($"AutomationRunner: timed out after {timeoutSeconds}s waiting for {description} - continuing anyway");
                    yield break;
                }
                yield return null;
            }
        }

        private static IEnumerator HumanSettle() {
            // The setting is re-read on every call, so a change to it applies from the next
            // command.
            yield return new WaitForSecondsRealtime(Plugin.AutomationSettleSeconds.Value);
        }
    }
}
