using HarmonyLib;
using Martian;
using MartianExtensions;
using Photon;
using UnityEngine;
using UnityEngine.UI;

namespace AW3Patches.Patches
{
    /// <summary>
    /// UI feedback while the local player has an active in-room (game chat) ban: the
    /// inputField is made non-interactable and shows a "Chat Ban until ..." message.
    /// Refreshed every frame from Update(); once the ban is over the field is
    /// re-enabled and cleared.
    /// </summary>
    [HarmonyPatch(typeof(mgChat), "Update")]
    internal static class InRoomChatBanUiPatch
    {
        /// <summary>
        /// Lets the else branch reset the field once, when the ban ends, instead of clearing the
        /// text every frame for players who were never banned.
        /// </summary>
        private static bool _wasBanned;

        /// <summary>
        /// Runs after the game's own Update(), so these values override whatever Update() set on
        /// the same frame.
        /// </summary>
        private static void Postfix(mgChat __instance)
        {
            if (PlayerBanState.IsActive(PlayerBanState.ChatGame))
            {
                __instance.inputField.interactable = false;
                // Rewritten every frame while the ban lasts, so anything typed into the field is
                // replaced at once.
                __instance.inputField.text = "Chat Ban until " + PlayerBanState.ChatGame.Expires;
                _wasBanned = true;
            }
            else if (_wasBanned)
            {
                __instance.inputField.interactable = true;
                __instance.inputField.text = "";
                _wasBanned = false;
            }
        }
    }

    /// <summary>
    /// Backstop for the same condition as InRoomChatBanUiPatch: blocks the actual
    /// network send while the in-room chat ban is active.
    /// </summary>
    [HarmonyPatch(typeof(mgChat), "SendChat", new[] { typeof(PhotonTargets) })]
    internal static class InRoomChatBanSendPatch
    {
        // Returning false skips the original SendChat, so the message is never sent even if the
        // input field was bypassed.
        private static bool Prefix()
            => !PlayerBanState.IsActive(PlayerBanState.ChatGame);
    }
}
