/*
 * When Harmony patches, it calls TargetMethod to find NetworkingPeer.SetApp by its name and
 * parameter types, then runs Postfix after every call. Postfix only reads values and writes a
 * single log line.
 */
using System.Reflection;
using HarmonyLib;

namespace AW3Patches.Patches
{
    //
    // DIAGNOSTIC-ONLY PATCH.
    //
    // Logs what `NetworkingPeer.SetApp(appId, gameVersion)' is actually given, together with the value of
    // `PhotonNetwork.gameVersion' at that moment and the AppVersion that follows from it.
    //
    // No behaviour change - purely a logger patch. The target is resolved through AccessTools by the type name,
    // the method name and the parameter types.
    //
    [HarmonyPatch]
    internal static class PhotonSetAppDiagnosticPatch
    {
        // Matched by declared name and parameter TYPES only (appId, gameVersion are both plain System.String).
        private static MethodBase TargetMethod()
        {
            System.Type peerType = AccessTools.TypeByName("NetworkingPeer");
            return AccessTools.Method(
                peerType,
                "SetApp",
                new System.Type[] { typeof(string), typeof(string) }
            );
        }

        /// <summary>
        /// Harmony binds appId and gameVersion to SetApp's parameters by name. The AppVersion in
        /// the message is built here by appending "_1.80" to PhotonNetwork.gameVersion; it is not
        /// read back from Photon.
        /// </summary>
        private static void Postfix(string appId, string gameVersion)
        {
            Plugin.Logger.LogInfo(
                "PhotonSetAppDiagnosticPatch: SetApp(appId=\"" + appId + "\", gameVersion=\"" + gameVersion +
                "\") - PhotonNetwork.gameVersion is now \"" + PhotonNetwork.gameVersion + "\", so AppVersion will be \"" +
                PhotonNetwork.gameVersion + "_1.80\""
            );
        }
    }
}
