/*
 * Sends moderator actions to the report endpoint as form POSTs, each run as a coroutine on the
 * plugin instance. Each entry point first checks that the plugin instance and endpoint URL are
 * present, then starts a coroutine. That coroutine fills a WWWForm, waits for the request, logs
 * the response text and disposes the request. Room, chat and lobby bans stop there. A kick goes on
 * to close the offender's Photon connection, first asking for the local client to become master
 * client and waiting up to five seconds for that.
 */
using System.Collections;
using Martian;
using MartianExtensions;
using Photon;
using UnityEngine;
using UnityEngine.Networking;

namespace AW3Patches.Patches
{
    /// <summary>
    /// POSTs moderator bans and kicks to the game's "reportPlayer" endpoint
    /// (phpLogin.URL_reportPlayer). A "banRoomEntry" ban expires one hour from now,
    /// the other ban types one day from now.
    /// </summary>
    internal static class ModerationReport
    {
        private const string ReasonModeratorBan = "Moderator ban";

        /// <param name="banType">The "type" value sent to the server, e.g. "banRoomEntry".</param>
        internal static void SendRoomOrChatBan(Player offender, string banType)
        {
            // Returning early here skips the report without logging anything; the null offender
            // check keeps the coroutine from dereferencing it later.
            if (Plugin.Instance == null || string.IsNullOrEmpty(phpLogin.URL_reportPlayer) || offender == null)
                return;
            Plugin.Instance.StartCoroutine(SendRoomOrChatBanCoroutine(offender, banType));
        }

        private static IEnumerator SendRoomOrChatBanCoroutine(Player offender, string banType)
        {
            WWWForm reportForm = new WWWForm();
            // the moderator's own login, preferring the IP-qualified form when present
            string moderatorLogin = phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
            reportForm.AddField("type", banType);
            reportForm.AddField("login", moderatorLogin);
            // Game.s or its client can be null, so the moderator nickname and level fall back to
            // "" and 0, and the form still carries every key.
            reportForm.AddField("nickname", Game.s != null && Game.s.client != null ? Game.s.client.nickname : "");
            reportForm.AddField("level", Game.s != null && Game.s.client != null ? Game.s.client.curLevel : 0);
            HackOff hackOff = offender.GetComponent<HackOff>();
            // Reads the offender's HackOff component, sending 0 when the offender has none.
            reportForm.AddField("reportSpeed", hackOff != null ? hackOff.topAvgSpeed : 0);
            PhotonView photonView = offender.netPlayer != null ? offender.netPlayer.photonView : null;
            // The offender's login, and later their upgrades, come from the custom properties of
            // their Photon owner; both are "" when netPlayer or its photonView is missing.
            reportForm.AddField("reportLogin", photonView != null ? (string)photonView.owner.CustomProperties["login"] : "");
            reportForm.AddField("reportLevel", offender.curLevel);
            reportForm.AddField("reportXP", offender.curXP);
            reportForm.AddField("game", GameData.s != null ? GameData.s.settings.title : "AirWars3");
            reportForm.AddField("room", PhotonNetwork.room != null ? PhotonNetwork.room.Name : "");
            reportForm.AddField("reportUpgrades", photonView != null ? (string)photonView.owner.CustomProperties["upgrades"] : "");
            reportForm.AddField("reportNickname", offender.nickname);
            reportForm.AddField("reason", ReasonModeratorBan);
            // 1-hour room-entry ban vs the 1-day chat ban windows
            reportForm.AddField("expires", banType == "banRoomEntry" ? PlayerBanState.FormatExpiresOneHourFromNow() : PlayerBanState.FormatExpiresOneDayFromNow());

            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_reportPlayer, reportForm);
            yield return www.SendWebRequest();
            CrashSafeLog.Write("ModerationReport: " + banType + " report for \"" + offender.nickname + "\" -> " + www.text());
            www.Dispose();
        }

        /// <summary>
        /// Lobby-chat-ban counterpart to SendRoomOrChatBan(), used by the MsgBtn ban button;
        /// fire-and-forget, the response is only logged.
        /// </summary>
        internal static void SendLobbyChatBan(string offenderLogin, string offenderNickname, string messageText)
        {
            if (Plugin.Instance == null || string.IsNullOrEmpty(phpLogin.URL_reportPlayer))
                return;
            Plugin.Instance.StartCoroutine(SendLobbyChatBanCoroutine(offenderLogin, offenderNickname, messageText));
        }

        private static IEnumerator SendLobbyChatBanCoroutine(string offenderLogin, string offenderNickname, string messageText)
        {
            WWWForm reportForm = new WWWForm();
            string moderatorLogin = phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
            reportForm.AddField("type", "banChatLobby");
            reportForm.AddField("login", moderatorLogin);
            // Unlike the in-room reports, the moderator nickname here comes from
            // phpLogin.formNickname, and no level, XP, room or game fields are sent.
            reportForm.AddField("nickname", phpLogin.formNickname);
            reportForm.AddField("reportLogin", offenderLogin);
            reportForm.AddField("reportNickname", offenderNickname);
            // The offender's message is placed between single quotes as the reason, so the report
            // records what was said.
            reportForm.AddField("reason", "For saying '" + messageText + "'");
            // Lobby chat bans always use the one-day expiry, whatever the in-room ban types do.
            reportForm.AddField("expires", PlayerBanState.FormatExpiresOneDayFromNow());

            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_reportPlayer, reportForm);
            yield return www.SendWebRequest();
            CrashSafeLog.Write("ModerationReport: banChatLobby report for \"" + offenderNickname + "\" -> " + www.text());
            www.Dispose();
        }

        /// <summary>
        /// Sends a kick report and, once the response is back, kicks the offender's
        /// Photon connection.
        /// </summary>
        internal static void SendKick(Player offender)
        {
            if (Plugin.Instance == null || string.IsNullOrEmpty(phpLogin.URL_reportPlayer) || offender == null)
                return;
            Plugin.Instance.StartCoroutine(SendKickCoroutine(offender));
        }

        private static IEnumerator SendKickCoroutine(Player offender)
        {
            WWWForm reportForm = new WWWForm();
            string moderatorLogin = phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin;
            // A kick report carries no reason, expires, reportSpeed or reportUpgrades field, only
            // the identity, level and room data.
            reportForm.AddField("type", "kick");
            reportForm.AddField("login", moderatorLogin);
            reportForm.AddField("nickname", Game.s != null && Game.s.client != null ? Game.s.client.nickname : "");
            reportForm.AddField("level", Game.s != null && Game.s.client != null ? Game.s.client.curLevel : 0);
            PhotonView photonView = offender.netPlayer != null ? offender.netPlayer.photonView : null;
            reportForm.AddField("reportLogin", photonView != null ? (string)photonView.owner.CustomProperties["login"] : "");
            reportForm.AddField("reportLevel", offender.curLevel);
            reportForm.AddField("reportXP", offender.curXP);
            reportForm.AddField("game", GameData.s != null ? GameData.s.settings.title : "AirWars3");
            reportForm.AddField("room", PhotonNetwork.room != null ? PhotonNetwork.room.Name : "");
            reportForm.AddField("reportNickname", offender.nickname);

            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_reportPlayer, reportForm);
            yield return www.SendWebRequest();
            CrashSafeLog.Write("ModerationReport: kick report for \"" + offender.nickname + "\" -> " + www.text());
            www.Dispose();

            // the kick follows regardless of the response body
            KickViaPhoton(offender);
        }

        /// <summary>
        /// Kicks an offender's Photon connection. The local client must be the master client
        /// for PhotonNetwork.CloseConnection to work, and the offender must still have a
        /// PhotonPlayer (a bot has none).
        /// </summary>
        private static void KickViaPhoton(Player offender)
        {
            PhotonView photonView = offender.netPlayer != null ? offender.netPlayer.photonView : null;
            PhotonPlayer target = photonView != null ? photonView.owner : null;
            // By this point the kick report has already been posted, so a missing PhotonPlayer
            // only skips the disconnect.
            if (target == null)
            {
                CrashSafeLog.Write("ModerationReport: kick - no PhotonPlayer for \"" + offender.nickname + "\" (bot, or already gone?) - skipping the actual kick.");
                return;
            }
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(KickOnceMasterCoroutine(target, offender.nickname));
        }

        private static IEnumerator KickOnceMasterCoroutine(PhotonPlayer targetPhotonPlayer, string offenderNickname)
        {
            const float masterWaitSeconds = 5f;
            // The master-client switch is requested only when the local client is not already
            // master. The loop polls once per frame against realtimeSinceStartup, so the timeout
            // still runs out when timeScale is 0. For example, a request at 100.0 s gets a
            // deadline of 105.0 s, and the loop keeps yielding until isMasterClient turns true or
            // 105.0 s passes.
            if (!PhotonNetwork.isMasterClient)
            {
                PhotonNetwork.SetMasterClient(PhotonNetwork.player);
                // transfer taking longer than this means CloseConnection() is
                // dropped below - visible in the log, never a hard crash.
                float deadline = Time.realtimeSinceStartup + masterWaitSeconds;
                while (!PhotonNetwork.isMasterClient && Time.realtimeSinceStartup < deadline)
                    yield return null;
            }
            // This second check catches the timeout case, and also the case where the client was
            // never master and the switch did not arrive in time.
            if (!PhotonNetwork.isMasterClient)
            {
                CrashSafeLog.Write("ModerationReport: kick - never became master client, could not kick \"" + offenderNickname + "\".");
                yield break;
            }
            // sent is CloseConnection's own return value, logged as is; nothing is retried when it
            // is false.
            bool sent = PhotonNetwork.CloseConnection(targetPhotonPlayer);
            CrashSafeLog.Write($"ModerationReport: kick - CloseConnection(\"{offenderNickname}\") sent={sent}");
        }
    }
}
