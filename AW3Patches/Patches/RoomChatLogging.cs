using System.Collections;
using HarmonyLib;
using Martian;
using UnityEngine;
using UnityEngine.Networking;

namespace AW3Patches.Patches
{
    // Posts every chat line sent through mgChat.SendChat() to the server's
    // logRoomChat command. Input that processChatCmd() handled as a command
    // is skipped; input it rejected is still logged.
    internal static class RoomChatLogging
    {
        // Set by AdminCommandObservePatch, read by RoomChatLoggingPatch.Postfix.
        internal static bool LastInputWasCommand = false;

        // The "room" field is the current Photon room name, or empty when
        // not in a room.
        internal static IEnumerator PostRoomChatLog(string text)
        {
            // Sent as "1" only while connected to Photon and not chat-banned, so the server can
            // tell which lines other players could have seen.
            bool isBroadcast = PhotonNetwork.connected && !phpLogin.chatBanned;
            string room = PhotonNetwork.room != null ? PhotonNetwork.room.Name : "";

            WWWForm form = new WWWForm();
            form.AddField("command", "logRoomChat");
            form.AddField("formLogin", phpLogin.formLogin);
            form.AddField("formNickname", phpLogin.formNickname);
            form.AddField("gameVersion", "PC-" + Game.displayVersion);
            form.AddField("myMessagesTxt", text);
            form.AddField("room", room);
            form.AddField("broadcast", isBroadcast ? "1" : "0");

            // The server script lives under phpChatPath; the request runs as a coroutine and the
            // game keeps going while it is in flight.
            UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + "chat.php", form);
            yield return www.SendWebRequest();

            // Any reply other than the exact text "success" counts as a failure, but the only
            // result is a warning; the line is never resent.
            if (www.hasError() || !string.Equals(www.text(), "success"))
            {
                Plugin.Logger.LogWarning("RoomChatLogging: logRoomChat did not confirm success (response=\"" + www.text() + "\", error=" + www.error + ")");
            }
            www.Dispose();
        }
    }

    // Records whether the last processChatCmd() call returned true.
    [HarmonyPatch(typeof(Admin), nameof(Admin.processChatCmd))]
    internal static class AdminCommandObservePatch
    {
        /// <summary>
        /// This relies on processChatCmd() running inside SendChat(), between the Prefix and
        /// Postfix of RoomChatLoggingPatch; otherwise the flag still holds the result of an earlier
        /// call.
        /// </summary>
        private static void Postfix(bool __result)
        {
            RoomChatLogging.LastInputWasCommand = __result;
        }
    }

    [HarmonyPatch(typeof(mgChat), nameof(mgChat.SendChat))]
    internal static class RoomChatLoggingPatch
    {
        /// <summary>
        /// Holds the input from Prefix until Postfix, because SendChat() may clear the input field
        /// before it returns.
        /// </summary>
        private static string _pendingText;

        private static void Prefix(mgChat __instance)
        {
            // A missing input field leaves null here, and Postfix then logs nothing.
            _pendingText = __instance.inputField != null ? __instance.inputField.text : null;
        }

        private static void Postfix()
        {
            string text = _pendingText;
            // Cleared at once so that a later SendChat() cannot post the same text twice.
            _pendingText = null;

            if (string.IsNullOrEmpty(text) || RoomChatLogging.LastInputWasCommand)
            {
                return;
            }

            // Game.s hosts the coroutine; with no instance the line is dropped rather than sent.
            if (Game.s == null)
            {
                return;
            }

            Game.s.StartCoroutine(RoomChatLogging.PostRoomChatLog(text));
        }
    }
}
