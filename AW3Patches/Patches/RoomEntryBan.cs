/*
 * Enforces an active room-entry ban on the title screen through three Harmony patches on MainMenu.
 * The prefixes on joinRoom() and createRoom() return false to skip the original method while
 * PlayerBanState reports the ban active, and log the expiry to CrashSafeLog. The postfix on
 * updateRoomListing() runs after the listing is rebuilt, so the new room buttons exist when it
 * greys them out. Each check reads PlayerBanState again when it runs.
 */
using HarmonyLib;
using Martian;
using UnityEngine;
using UnityEngine.UI;

namespace AW3Patches.Patches
{
    // Blocks joining a room on the title screen while a room-entry ban
    // is active.
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.joinRoom), new System.Type[] { typeof(string), typeof(string), typeof(int), typeof(bool) })]
    internal static class RoomEntryBanJoinPatch
    {
        private static bool Prefix()
        {
            if (!PlayerBanState.IsActive(PlayerBanState.RoomEntry))
            {
                return true;
            }

            CrashSafeLog.Write("RoomEntryBanJoinPatch: blocked joinRoom() - ban active until " + PlayerBanState.RoomEntry.Expires);
            // A false return makes Harmony skip the original joinRoom(), so no join is attempted.
            return false;
        }
    }

    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.createRoom), new System.Type[] { typeof(int) })]
    internal static class RoomEntryBanCreatePatch
    {
        private static bool Prefix()
        {
            if (!PlayerBanState.IsActive(PlayerBanState.RoomEntry))
            {
                return true;
            }

            CrashSafeLog.Write("RoomEntryBanCreatePatch: blocked createRoom() - ban active until " + PlayerBanState.RoomEntry.Expires);
            // A false return makes Harmony skip the original createRoom(), so no room is made.
            return false;
        }
    }

    // After the room list is rebuilt, disables the room buttons and the
    // create-room panel's buttons and labels them with the ban's expiry.
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.updateRoomListing))]
    internal static class RoomEntryBanListingPatch
    {
        private static void Postfix()
        {
            if (!PlayerBanState.IsActive(PlayerBanState.RoomEntry))
            {
                return;
            }

            if (SplashUI.s == null)
            {
                return;
            }

            string label = "Room Entry Ban until " + PlayerBanState.RoomEntry.Expires;
            DisableButtonsUnder(SplashUI.s.roomBtnsParentTF, label);
            // A missing create-room panel passes null, which DisableButtonsUnder skips.
            DisableButtonsUnder(SplashUI.s.panel_createRoom != null ? SplashUI.s.panel_createRoom.transform : null, label);
        }

        private static void DisableButtonsUnder(Transform root, string label)
        {
            if (root == null)
            {
                return;
            }

            // Passing true includes inactive children, so buttons hidden right now are disabled as
            // well.
            Button[] buttons = root.GetComponentsInChildren<Button>(true);
            foreach (Button btn in buttons)
            {
                btn.interactable = false;
                // Only the first Text found is relabelled; a button without one is still disabled.
                Text txt = btn.GetComponentInChildren<Text>();
                if (txt != null)
                {
                    txt.text = label;
                }
            }
        }
    }
}
