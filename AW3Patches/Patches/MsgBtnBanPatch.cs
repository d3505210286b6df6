using HarmonyLib;
using Martian;
using MartianExtensions;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AW3Patches.Patches
{
    /// <summary>
    /// For a moderator looking at another player's message, replaces the MsgBtn ban
    /// button's listeners with one that reports a lobby chat ban to the server.
    /// </summary>
    [HarmonyPatch(typeof(MsgBtn), "Start")]
    internal static class MsgBtnBanPatch
    {
        private static void Postfix(MsgBtn __instance)
        {
            // Messages from the local player keep the game's own ban button behaviour.
            bool isLocalPlayer = __instance.login == phpLogin.formLogin;
            // No chat instance counts as not a moderator.
            bool localModerator = SuperChat.s != null && SuperChat.s.isMod;

            if (!localModerator || isLocalPlayer)
                return;

            // replaces banBtn's listener set outright instead of appending to it
            __instance.banBtn.onClick.RemoveAllListeners();
            // The values are copied now, so the listener reports what the button showed at Start,
            // even if the fields change later.
            string offenderLogin = __instance.login;
            string offenderNickname = __instance.nickname;
            string messageText = __instance.msgText;
            __instance.banBtn.onClick.AddListener(delegate
            {
                ModerationReport.SendLobbyChatBan(offenderLogin, offenderNickname, messageText);
            });
        }
    }
}
