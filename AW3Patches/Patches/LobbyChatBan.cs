using HarmonyLib;
using Martian;
using MartianExtensions;
using UnityEngine;
using UnityEngine.UI;

namespace AW3Patches.Patches
{
    /// <summary>
    /// UI feedback while the local player has an active lobby chat ban: the
    /// inputField is made non-interactable and shows a "Chat Ban until ..." message.
    /// Refreshed every frame from Update(); once the ban is over the field is
    /// re-enabled and cleared.
    /// </summary>
    [HarmonyPatch(typeof(SuperChat), "Update")]
    internal static class LobbyChatBanUiPatch
    {
        /// <summary>
        /// Ensures the field is re-enabled and cleared only once, on the frame the ban stops being
        /// active.
        /// </summary>
        private static bool _wasBanned;

        /// <summary>
        /// Runs after SuperChat.Update(), so on each frame the banned state wins over any change
        /// Update() made to the field.
        /// </summary>
        private static void Postfix(SuperChat __instance)
        {
            if (PlayerBanState.IsActive(PlayerBanState.ChatLobby))
            {
                __instance.inputField.interactable = false;
                // Because this is reapplied every frame, typed text is lost while the ban lasts.
                __instance.inputField.text = "Chat Ban until " + PlayerBanState.ChatLobby.Expires;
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
    /// Backstop for the same condition as LobbyChatBanUiPatch: blocks the actual
    /// network send while the lobby chat ban is active.
    /// </summary>
    [HarmonyPatch(typeof(SuperChat), "SendChat", new System.Type[] { })]
    internal static class LobbyChatBanSendPatch
    {
        // A false result suppresses the parameterless SendChat entirely. The UI lockout alone
        // would not stop a send triggered another way.
        private static bool Prefix()
            => !PlayerBanState.IsActive(PlayerBanState.ChatLobby);
    }
}
