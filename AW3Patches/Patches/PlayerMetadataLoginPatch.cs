/*
 * Runs after phpLogin.readSavedPlayerData(string), so the ban metadata in the login response is
 * loaded into PlayerBanState before anything checks it. It then writes each scope's expiry, or
 * "none", to CrashSafeLog.
 */
using HarmonyLib;
using Martian;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Postfix on phpLogin.readSavedPlayerData - feeds the raw login response (its one String parameter) into
    /// PlayerBanState and logs the resulting ban expiry values.
    /// </summary>
    [HarmonyPatch(typeof(phpLogin), "readSavedPlayerData", new[] { typeof(string) })]
    internal static class PlayerMetadataLoginPatch
    {
        // Harmony binds this argument by name, so webdata has to match the name of
        // readSavedPlayerData's parameter.
        private static void Postfix(string webdata)
        {
            PlayerBanState.UpdateFrom(webdata);
            CrashSafeLog.Write("PlayerMetadataLoginPatch: parsed login response - RoomEntry=" +
                (PlayerBanState.RoomEntry != null ? PlayerBanState.RoomEntry.Expires : "none") +
                ", ChatGame=" + (PlayerBanState.ChatGame != null ? PlayerBanState.ChatGame.Expires : "none") +
                ", ChatLobby=" + (PlayerBanState.ChatLobby != null ? PlayerBanState.ChatLobby.Expires : "none"));
        }
    }
}
