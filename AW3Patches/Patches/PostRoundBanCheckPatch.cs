/*
 * Checks for bans after each round and on every post the game makes to phpLogin.URL_playerUpdate.
 * After Game.saveClientXP returns, Ping picks a login from phpLogin's static fields and starts
 * SendPing on the plugin's MonoBehaviour, which posts login, nickname, xp and optional telemetry.
 * A postfix on UnityWebRequest.Post hands any request to that URL to Watch, which waits for it to
 * finish. Both paths end in HandleResponse, which refreshes PlayerBanState, quits on the
 * "dberror-8" sentinel and leaves the room once per active room-entry ban.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using Martian;
using UnityEngine;
using UnityEngine.Networking;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Runs a ban-check ping after the game's own end-of-round Game.saveClientXP().
    /// </summary>
    [HarmonyPatch(typeof(Game), "saveClientXP")]
    internal static class SaveClientXPBanCheckPatch
    {
        /// <summary>
        /// Logs only; together with the Postfix it brackets saveClientXP in the crash log.
        /// </summary>
        private static void Prefix()
        {
            CrashSafeLog.Write("SaveClientXPBanCheckPatch.Prefix - Game.saveClientXP() about to run");
        }

        private static void Postfix()
        {
            CrashSafeLog.Write("SaveClientXPBanCheckPatch.Postfix - Game.saveClientXP() returned, invoking ban-check ping");
            // Ping only starts a coroutine, so saveClientXP's caller is not held up by the network
            // request.
            PostRoundBanCheck.Ping();
        }
    }

    /// <summary>
    /// Posts a fresh, dedicated request to phpLogin.URL_playerUpdate after the end of a round (and watches the
    /// game's own posts to that URL), then reacts to the response: the "dberror-8" sentinel quits the game,
    /// an active room-entry ban leaves the room.
    /// </summary>
    internal static class PostRoundBanCheck
    {
        private const string BannedResponse = "dberror-8";
        /// <summary>
        /// Set once the sentinel is seen and never cleared, so every later Ping and Watch is
        /// skipped.
        /// </summary>
        private static bool _exitTriggered;
        /// <summary>
        /// Incremented on every call, including skipped ones, so each log line can be matched to
        /// its ping number. Interlocked makes the increment atomic.
        /// </summary>
        private static int _pingCount;

        // Set while an active room-entry ban has already been acted on; cleared once the ban is no longer active.
        private static bool _roomEntryBanHandled;
        internal static void Ping()
        {
            int count = Interlocked.Increment(ref _pingCount);
            if (!Plugin.PostRoundBanCheckEnabled.Value)
            {
                CrashSafeLog.Write($"PostRoundBanCheck.Ping() #{count} - skipped, PostRoundBanCheckEnabled is off");
                return;
            }
            if (_exitTriggered)
            {
                CrashSafeLog.Write($"PostRoundBanCheck.Ping() #{count} - skipped, exit already triggered");
                return;
            }
            if (Plugin.Instance == null)
            {
                CrashSafeLog.Write($"PostRoundBanCheck.Ping() #{count} - skipped, Plugin.Instance is null");
                return;
            }
            if (string.IsNullOrEmpty(phpLogin.URL_playerUpdate))
            {
                CrashSafeLog.Write($"PostRoundBanCheck.Ping() #{count} - skipped, URL_playerUpdate is empty");
                return;
            }
            // loggedWithIP takes priority whenever it is non-empty; formLogin is used otherwise.
            string login = phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
            if (string.IsNullOrEmpty(login))
            {
                CrashSafeLog.Write($"PostRoundBanCheck.Ping() #{count} - skipped, no login available (loggedWithIP=\"{phpLogin.loggedWithIP}\", formLogin=\"{phpLogin.formLogin}\")");
                return;
            }

            CrashSafeLog.Write($"PostRoundBanCheck.Ping() #{count} - starting SendPing for login=\"{login}\"");
            // A coroutine needs a MonoBehaviour host, which is why a null Plugin.Instance skipped
            // the ping above.
            Plugin.Instance.StartCoroutine(SendPing(count, login));
        }

        private static IEnumerator SendPing(int count, string login)
        {
            WWWForm form = new WWWForm();
            form.AddField("hash", "");
            form.AddField("login", login);
            form.AddField("nickname", phpLogin.formNickname);
            form.AddField("xp", phpLogin.initXP);

            // Per-round telemetry fields, when enabled and available.
            if (Plugin.TelemetryEnabled.Value)
            {
                // A null result means no state exists yet. The telemetry fields are then omitted,
                // but the request is still sent.
                KeyValuePair<string, string>[] telemetry = PlayerRoundTelemetry.BuildTelemetryFields();
                if (telemetry != null)
                {
                    foreach (KeyValuePair<string, string> field in telemetry)
                    {
                        form.AddField(field.Key, field.Value);
                    }
                }
            }

            // Fresh, self-contained request.
            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_playerUpdate, form);
            www.SetRequestHeader("Accept", "application/json");

            CrashSafeLog.Write($"PostRoundBanCheck.SendPing() #{count} - request built, sending to {phpLogin.URL_playerUpdate}");
            // Yielding the send operation resumes this coroutine once the request completes,
            // whether it succeeded or failed.
            yield return www.SendWebRequest();
            CrashSafeLog.Write($"PostRoundBanCheck.SendPing() #{count} - response received: hasError={www.hasError()}, error=\"{www.error}\", text=\"{www.text()}\"");
            // Yielding the nested enumerator runs HandleResponse to completion inside this
            // coroutine, including its 3s wait.
            yield return HandleResponse(count, www);
        }

        // ------------------------------------------------------------------
        //  Ban-sentinel watcher for requests posted elsewhere to the same URL
        // ------------------------------------------------------------------

        internal static void Watch(UnityWebRequest www)
        {
            // Nothing new is watched while the feature is off, after the exit has started, or
            // without a coroutine host.
            if (!Plugin.PostRoundBanCheckEnabled.Value || _exitTriggered || Plugin.Instance == null)
            {
                return;
            }
            Plugin.Instance.StartCoroutine(WatchForBan(www));
        }

        private static IEnumerator WatchForBan(UnityWebRequest www)
        {
            // Polls once per frame until the request reports done; it does not send the request
            // itself.
            while (!www.isDone)
            {
                yield return null;
            }
            CrashSafeLog.Write($"PostRoundBanCheck.WatchForBan() - response received: hasError={www.hasError()}, error=\"{www.error}\", text=\"{www.text()}\"");
            // -1 marks the watched source in HandleResponse's log line.
            yield return HandleResponse(-1, www);
        }

        // ----------------------------------------------------------
        //  HandleResponse() - the common response-handling sub-coroutine.
        // ----------------------------------------------------------
        //
        // Both the fresh (count >= 0) and the watched (count == -1) paths above call this same sub-coroutine.
        private static IEnumerator HandleResponse(int count, UnityWebRequest www)
        {
            // Only an error-free body updates ban state, so a failed request keeps the previous
            // values.
            if (string.IsNullOrEmpty(www.error))
            {
                PlayerBanState.UpdateFrom(www.text());
            }

            if (!_exitTriggered && string.IsNullOrEmpty(www.error) && ResponseIndicatesHardBan(www.text()))
            {
                // Set before the wait, so a second response arriving during the 3s cannot start
                // another quit.
                _exitTriggered = true;
                CrashSafeLog.Write($"PostRoundBanCheck: (source #{count}) server returned \"{BannedResponse}\" on {www.url} - account is banned, forcing exit.");
                Plugin.Logger.LogWarning($"PostRoundBanCheck: server returned \"{BannedResponse}\" - account is banned, forcing exit.");

                if (Game.s != null)
                {
                    // The 3-second message matches the wait below, so it stays visible until Quit
                    // is called.
                    Game.s.informBottom("Account suspended. Closing...", 3f);
                }

                CrashSafeLog.Write("PostRoundBanCheck: waiting 3s before Application.Quit()");
                yield return new WaitForSeconds(3f);
                CrashSafeLog.Write("PostRoundBanCheck: calling Application.Quit() now");
                // In the Unity Editor Application.Quit has no effect, and the coroutine simply
                // ends.
                Application.Quit();
                yield break;
            }

            // Room-entry-ban auto-leave. IsActive() going false is the only reset of the handled flag.
            if (!PlayerBanState.IsActive(PlayerBanState.RoomEntry))
            {
                _roomEntryBanHandled = false;
            }
            else if (!_roomEntryBanHandled && GameManager.s != null)
            {
                // Marked before leaving, so later responses during the same ban do not call
                // LeaveRoom again. Because the branch requires GameManager.s, a ban seen while
                // none exists is left unhandled and is acted on by a later response.
                _roomEntryBanHandled = true;
                CrashSafeLog.Write($"PostRoundBanCheck: room-entry ban active (expires {PlayerBanState.RoomEntry.Expires}) - leaving room.");
                if (Game.s != null)
                {
                    Game.s.informBottom("Room Entry Ban until " + PlayerBanState.RoomEntry.Expires, 3f);
                }
                // LeaveRoom is also patched by ResultsCleanupOnLeavePatch, whose prefix stops
                // GameManager's coroutines first.
                GameManager.s.LeaveRoom(false);
            }
        }

        /// <summary>
        /// Checks the POST response body for the literal dberror-8 sentinel - directly, or as the "result"
        /// value of a json payload.
        /// </summary>
        private static bool ResponseIndicatesHardBan(string text)
        {
            // Requires an exact, case-sensitive match of the whole body, so a body with
            // surrounding whitespace falls through to the JSON check.
            if (string.Equals(text, BannedResponse))
            {
                return true;
            }
            try
            {
                // JsonUtility throws on text that is not JSON, such as an HTML page, and the catch
                // turns that into false.
                ResultEnvelope envelope = JsonUtility.FromJson<ResultEnvelope>(text);
                return envelope != null && envelope.result == BannedResponse;
            }
            catch
            {
                return false;
            }
        }

        [Serializable]
        private class ResultEnvelope
        {
            public string result;
        }
    }

    /// <summary>
    /// Watches every UnityWebRequest.Post(uri, WWWForm) aimed at phpLogin.URL_playerUpdate for the ban sentinel.
    /// </summary>
    [HarmonyPatch(typeof(UnityWebRequest), "Post", new[] { typeof(string), typeof(WWWForm) })]
    internal static class PostRoundBanCheckPatch
    {
        // __result is the request Post just created, so watching starts before the caller sends
        // it. An empty URL_playerUpdate matches nothing.
        private static void Postfix(string uri, UnityWebRequest __result)
        {
            if (!string.IsNullOrEmpty(phpLogin.URL_playerUpdate) && uri == phpLogin.URL_playerUpdate)
            {
                PostRoundBanCheck.Watch(__result);
            }
        }
    }
}
