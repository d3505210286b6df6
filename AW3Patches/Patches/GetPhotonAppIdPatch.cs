/*
 * Swaps phpLogin.getPhotonAppID() for a coroutine that fetches phpLogin.URL_getPhotonAppID and
 * waits for it one frame at a time. It then takes one of four exits. An 'inform-' body is stored
 * in formText. A request error goes to unableToConnect. A reply with fewer than three '~' fields
 * is reported as malformed. A full reply sets the Photon AppID and preferred region and then
 * passes through the version gate. Only a client that is not older than the server's newest
 * version gets hasPhotonAppID set and init() called. An older client instead gets
 * isUnableToConnect set and a download message. The private phpLogin members are reached through
 * the cached accessors at the bottom of the class.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    //
    // Targets `phpLogin.getPhotonAppID()' - the version-check round-trip that decides which Photon AppID to
    // join with. The replacement requests the same URL, handles a server-sent 'inform-' message, decrypts the
    // AppID from the '~'-separated response, selects the cloud region, applies the version gate and then marks
    // the AppID as present and calls init().
    //
    [HarmonyPatch(typeof(phpLogin), "getPhotonAppID")]
    internal static class GetPhotonAppIdPatch
    {
        /// <summary>
        /// Returning false skips the original method entirely. Whatever iterates the original's
        /// enumerator now iterates Replacement through __result, so nothing happens until that
        /// enumerator is run.
        /// </summary>
        private static bool Prefix(phpLogin __instance, ref IEnumerator __result)
        {
            Plugin.Logger.LogInfo("GetPhotonAppIdPatch.Prefix ran - intercepting getPhotonAppID()");
            __result = Replacement(__instance);
            return false;
        }

        private static IEnumerator Replacement(phpLogin self)
        {
            MonoBehaviour.print("getPhotonAppID: " + phpLogin.URL_getPhotonAppID);

            Plugin.Logger.LogInfo(
                "GetPhotonAppIdPatch: requesting URL = \"" + phpLogin.URL_getPhotonAppID + "\""
            );

            // Warns every 8 seconds while the request is still pending.
            float requestStartTime = Time.realtimeSinceStartup;
            WWW www = new WWW(phpLogin.URL_getPhotonAppID);
            while (!www.isFinished())
            {
                if (Time.realtimeSinceStartup - requestStartTime > 8f)
                {
                    Plugin.Logger.LogWarning(string.Format(
                        "GetPhotonAppIdPatch: still waiting on \"{0}\" after 8s - www.error=\"{1}\", progress={2}, bytesDownloaded={3}",
                        phpLogin.URL_getPhotonAppID, www.error, www.progress, www.bytesDownloaded));
                    // Resetting the baseline here makes the warning repeat instead of firing on
                    // every frame after 8s. A request pending for 20s logs twice, near 8s and near
                    // 16s.
                    requestStartTime = Time.realtimeSinceStartup;
                }
                // Yields one frame per check, so the wait never blocks the main thread.
                yield return null;
            }

            // The body is read and tested for 'inform-' before hasError() is checked, so an
            // 'inform-' body takes that branch whatever the error state.
            string text = www.text();
            Plugin.Logger.LogInfo("GetPhotonAppIdPatch: raw server response = \"" + text + "\"");

            // A server-sent message string rather than the version-check payload.
            if (text.Contains("inform-"))
            {
                Plugin.Logger.LogInfo("GetPhotonAppIdPatch: response contains 'inform-' - server-sent message, not our version check");
                // Every occurrence of the marker is removed, not only a leading one; for example
                // "inform-Server down" becomes "Server down".
                self.formText = text.Replace("inform-", string.Empty);
                // yield break skips the Dispose at the end of the method, so each early exit
                // disposes here itself.
                www.Dispose();
                yield break;
            }

            if (www.hasError())
            {
                Debug.LogError("www error: " + www.error + ":" + www.text());
                self.unableToConnect(www.error);
            }
            else
            {
                // Field 0 is the encrypted AppID, field 1 the region name and field 2 the newest
                // version number; a body such as "X~eu~120" splits into exactly three fields.
                string[] values = www.text().Split(new char[] { '~' });

                Plugin.Logger.LogInfo(string.Format(
                    "GetPhotonAppIdPatch: values.Length={0}, values[2] (server's newestVersion)=\"{1}\"",
                    values.Length, values.Length > 2 ? values[2] : "<n/a>"));

                // An empty or '~'-less body splits into a single field and falls through to the
                // malformed-data error.
                if (values.Length > 2)
                {
                    byte[] key = phpLogin.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
                    byte[] iv = phpLogin.FromHexString("00000000000000000000000000000000");
                    // phpLogin's own DecryptMessage is used with the key and IV bytes parsed just
                    // above, and the result is assigned unchanged as the AppID.
                    string decryptedId = phpLogin.DecryptMessage(values[0], key, iv);

                    PhotonNetwork.PhotonServerSettings.AppID = decryptedId;

                    // getCloudRegionByName is private, so it is invoked through reflection on self
                    // with the raw region field, and its boxed result is unboxed to
                    // CloudRegionCode.
                    PhotonNetwork.PhotonServerSettings.PreferredRegion =
                        (CloudRegionCode)GetCloudRegionByNameMethod.Invoke(self, new object[] { values[1] });
                    
                    Plugin.Logger.LogInfo(
                        "GetPhotonAppIdPatch: VersionInfo.HardcodedPcVersion=\"" + VersionInfo.HardcodedPcVersion + "\""
                    );
                    // A non-numeric version on either side makes int.Parse throw, which ends the
                    // coroutine with neither init() nor unableToConnect() called.
                    int thisVersion = int.Parse(VersionInfo.HardcodedPcVersion);
                    int newestVersion = int.Parse(values[2]);

                    Plugin.Logger.LogInfo(
                        $"GetPhotonAppIdPatch: thisVersion={thisVersion}, newestVersion={newestVersion}"
                    );

                    // Only a strictly older client is blocked: local 119 against server 120 stops
                    // here, while 120 or 121 against 120 proceeds. The AppID and region set above
                    // stay set even when blocked.
                    if (thisVersion < newestVersion)
                    {
                        IsUnableToConnectRef(self) = true;
                        LoginPanel.s.txtInfo.text = "You are using version: " + thisVersion + "\n" + "Please download version: " + newestVersion + " from:\n\ngame-downloads.example";

                        www.Dispose();
                        yield break;
                    }

                    // hasPhotonAppID is set before init() runs, so init() already sees it as true.
                    HasPhotonAppIdRef(self) = true;
                    self.init();
                }
                else
                {
                    self.unableToConnect("Malformed photon region data");
                }
            }
            www.Dispose();
        }

        // Resolved once and cached, no repeated reflection per call.
        private static readonly AccessTools.FieldRef<phpLogin, bool> IsUnableToConnectRef =
            AccessTools.FieldRefAccess<phpLogin, bool>("isUnableToConnect");
        private static readonly AccessTools.FieldRef<phpLogin, bool> HasPhotonAppIdRef =
            AccessTools.FieldRefAccess<phpLogin, bool>("hasPhotonAppID");
        private static readonly MethodInfo GetCloudRegionByNameMethod =
            AccessTools.Method(typeof(phpLogin), "getCloudRegionByName");
    }
}
