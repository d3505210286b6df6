/*
 * Replaces ReportPanel.showConfirmPanel(Player) outright. It switches from the player list to the
 * confirm panel, clears the button container and adds one button per report reason, each labelled
 * with the player's nickname, level and reason. When SuperChat.s.isMod is set it also adds a
 * button per ban type and a kick button, which call ModerationReport instead of sending a report.
 * Every button informs the user, performs its action and then invokes OnClose.
 */
using System.Collections.Generic;
using HarmonyLib;
using Martian;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Replaces the report panel's confirm buttons with the report reasons below, plus ban and kick actions
    /// for moderators.
    /// </summary>
    [HarmonyPatch(typeof(ReportPanel), "showConfirmPanel", new[] { typeof(Martian.Player) })]
    internal static class ReportOptionsPatch
    {
        // Display text and the report type sent with it.
        private static readonly KeyValuePair<string, string>[] Reasons =
            new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("Is Causing Trouble", "cheating"),
                new KeyValuePair<string, string>("Not Cool", "notcool"),
                new KeyValuePair<string, string>("Sus", "sus")
            };

        // Moderator-only ban actions, shown only when SuperChat.s.isMod is set.
        private static readonly KeyValuePair<string, string>[] ModOnlyBanReasons =
            new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("Room Ban", "banRoomEntry"),
                new KeyValuePair<string, string>("Chat Ban", "banChatGame")
            };

        // Returning false means the original showConfirmPanel never runs, so this method must set
        // up the whole panel state itself.
        private static bool Prefix(ReportPanel __instance, Martian.Player confirmPlayer)
        {
            __instance.selectPlayerPanel.SetActive(false);
            __instance.confirmPanel.SetActive(true);
            
            foreach (Transform child in __instance.btnsContainer)
            {
                // Object.Destroy takes effect at the end of the frame, so the old buttons are
                // still children while the new ones are added.
                Object.Destroy(child.gameObject);
            }

            foreach (KeyValuePair<string, string> reason in Reasons)
            {
                Button button = Object.Instantiate(__instance.confirmPlayerBtnPrefab);
                button.transform.parent = __instance.btnsContainer;
                button.GetComponentInChildren<Text>().text = confirmPlayer.nickname + " - [" +
                    confirmPlayer.curLevel.ToString() + "]\n" + reason.Key;

                // Copied into a local that each listener captures, so every button sends its own
                // type.
                string type = reason.Value;
                button.onClick.AddListener(
                    () =>
                    {
                        Game.s.inform("Reporting " + confirmPlayer.nickname);
                        // SendMessage calls sendReport by name on the player's components, with
                        // type as its argument.
                        confirmPlayer.gameObject.SendMessage("sendReport", type);
                        confirmPlayer.reported = true;
                        __instance.OnClose.Invoke();
                    }
                );
            }

            if (SuperChat.s != null && SuperChat.s.isMod)
            {
                // The foreach variable is per-iteration, so each lambda below shows its own Key.
                foreach (var reason in ModOnlyBanReasons)
                {
                    Button banButton = Object.Instantiate(__instance.confirmPlayerBtnPrefab);
                    banButton.transform.parent = __instance.btnsContainer;
                    banButton.GetComponentInChildren<Text>().text = confirmPlayer.nickname + " - [" +
                        confirmPlayer.curLevel.ToString() + "]\n" + reason.Key;

                    string banType = reason.Value;
                    banButton.onClick.AddListener(
                        () =>
                        {
                            Game.s.inform(reason.Key + ": " + confirmPlayer.nickname);
                            // The ban type string, "banRoomEntry" or "banChatGame", goes to
                            // ModerationReport rather than through sendReport.
                            ModerationReport.SendRoomOrChatBan(confirmPlayer, banType);
                            __instance.OnClose.Invoke();
                        }
                    );
                }

                // The kick button is added after the ban buttons and is shown only to moderators
                // as well.
                Button kickButton = Object.Instantiate(__instance.confirmPlayerBtnPrefab);
                kickButton.transform.parent = __instance.btnsContainer;
                kickButton.GetComponentInChildren<Text>().text = confirmPlayer.nickname + " - [" +
                    confirmPlayer.curLevel.ToString() + "]\nKick";
                kickButton.onClick.AddListener(
                    () =>
                    {
                        Game.s.inform("Kick: " + confirmPlayer.nickname);
                        ModerationReport.SendKick(confirmPlayer);
                        __instance.OnClose.Invoke();
                    }
                );
            }

            return false;
        }
    }
}
