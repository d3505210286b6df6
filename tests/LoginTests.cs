/*
 * Covers start-up and login: the version shown in the menu, fetching the Photon app id and
 * connecting, the messages shown for bad or refused server answers, the fields of the login form,
 * nickname replacement, parsing bans from the login answer, and which host the game talks to. Each
 * test starts from H.Reset, and some seed the store before the server is built. Answering gives a
 * tiny HTTP server that returns one fixed body to every request, used to feed the game malformed
 * app-id answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AW3Patches;
using AW3Patches.Patches;
using Martian;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoginTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public LoginTests() => H.Reset();

        [Fact]
        public void P8_MenuShowsVersion161()
        {
            H.Menu();
            Assert.Equal("161", Game.displayVersion);
            Assert.Equal("v161", SplashUI.s.tVersion.text);
        }

        [Fact]
        public void P9_AppId_IsDecryptedWithRegionThenPhotonConnects()
        {
            // The seeded region has to come back as the preferred Photon region.
            H.Reset(store => store.region = "us");
            H.Menu();
            Assert.Equal("local-photon-app", PhotonNetwork.PhotonServerSettings.AppID);
            Assert.Equal(CloudRegionCode.us, PhotonNetwork.PhotonServerSettings.PreferredRegion);
            Assert.True(PhotonNetwork.connected);
        }

        [Fact]
        public void P9_AppId_InformNewerVersionAndBadAnswersDoNotConnect()
        {
            // A seeded message is shown in the login panel in place of logging in.
            H.Reset(store => store.message = "Servers are down for maintenance");
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
            H.Until(() => LoginPanel.s && LoginPanel.s.txtInfo.text.Length > 0);
            Assert.Equal("Servers are down for maintenance", LoginPanel.s.txtInfo.text);

            // The server reports a newer version than the 161 the game shows, so even with a saved
            // login the game must refuse to log in.
            H.Reset(store => store.newestVersion = 162);
            PlayerPrefs.SetString("login", "pilot");
            UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
            H.Until(() => LoginPanel.s && LoginPanel.s.txtInfo.text.Length > 0);
            // A guest click is also refused with the download message, and login.php is never
            // requested.
            SplashUI.s.bPlayAsGuest.onClick.Invoke();
            H.Frames(1);
            Assert.Contains("Please download version: 162", LoginPanel.s.txtInfo.text);
            Assert.False(phpLogin.logged);
            Assert.DoesNotContain(H.Received, r => r.endpoint == "login.php");

            // Keeps only the first two '~'-separated fields of the server's real answer, giving an
            // answer with too few fields; for example "a~b~c" would become "a~b".
            string twoFields = string.Join("~", new HttpClient().GetStringAsync(phpLogin.URL_getPhotonAppID).Result.Split('~').Take(2));
            // Three broken hosts: an answer with no separator, one with too few fields, and a port
            // where nothing listens; each must show its reason after the standard prefix.
            foreach (var (host, error) in new[] { (Answering("no tilde here"), "Malformed photon region data"), (Answering(twoFields), "Malformed photon region data"),
                ("http://127.0.0.1:1/", "Connection refused") })
            {
                H.Reset();
                // Set after Reset, which would otherwise point the game back at the working
                // server.
                Plugin.TestServerHost.Value = host;
                UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
                H.Until(() => LoginPanel.s && LoginPanel.s.txtInfo.text.Length > 0);
                Assert.StartsWith("Unable to connect to the server: " + error, LoginPanel.s.txtInfo.text);
            }
            H.Frames(1);
            // After the last failed attempt and one more second of frames, Photon must still be
            // disconnected.
            Assert.False(PhotonNetwork.connected);
        }

        /// <summary>A server that gives one fixed answer to every request.</summary>
        static string Answering(string text)
        {
            var listener = new HttpListener();
            // A free port from FreeUrl; HttpListener needs the trailing slash that FreeUrl adds.
            string url = H.FreeUrl();
            listener.Prefixes.Add(url);
            listener.Start();
            // Answers every request with the same body, whatever its path, one request at a time
            // while the listener is running.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            });
            return url;
        }

        [Fact]
        public void P13_LoginFormCarriesAsmHashAndSubVersion()
        {
            H.Guest();
            var form = H.Received.Last(r => r.endpoint == "login.php").form;
            // Lowercase hex SHA-256 of the game assembly file, which the login form must carry as
            // asmHash.
            string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(Game).Assembly.Location))).ToLowerInvariant();
            Assert.Equal(hash, form["asmHash"]);
            Assert.Equal("20260918_1800", form["subVersion"]);
        }

        [Fact]
        public void P16_BadNicknameFromServerIsReplacedSavedAndPostedOnce()
        {
            // The stored nickname for this account fails validation, so login must replace it.
            H.Login("symbols");
            string nickname = phpLogin.formNickname;
            Assert.NotEqual("..::ab", nickname);
            Assert.True(NicknameValidation.IsValid(nickname));
            Assert.Equal(nickname, PlayerPrefs.GetString("nickname"));
            // The replacement is posted to the server in the background; the extra frame then
            // shows it was posted only once.
            H.Until(() => H.Store.Find("symbols").nickname == nickname);
            H.Frames(1);
            Assert.Single(H.Received, r => r.endpoint == "playerUpdate.php");
        }

        [Fact]
        public void P16_GuestNicknameIsReplacedButNotPosted()
        {
            // An invalid saved nickname for a guest is replaced locally, but guests do not post it
            // to the server.
            PlayerPrefs.SetString("nickname", "..::zz");
            H.Guest();
            Assert.True(NicknameValidation.IsValid(phpLogin.formNickname));
            H.Frames(1);
            Assert.DoesNotContain(H.Received, r => r.endpoint == "playerUpdate.php");
        }

        [Fact]
        public void P19_BansAreParsedFromTheLoginAnswer()
        {
            // The room ban ends in one hour and the game-chat ban in two; the lobby ban ended an
            // hour ago, so it must not count as active.
            string room = H.Ban(1), game = H.Ban(2), lobby = H.Ban(-1);
            H.Reset(store =>
            {
                store.bans["pilot"] = new()
                {
                    ["banRoomEntry"] = new GameServer.Ban { expires = room, reason = "r" },
                    ["banChatGame"] = new GameServer.Ban { expires = game },
                    ["banChatLobby"] = new GameServer.Ban { expires = lobby },
                };
            });
            H.Login("pilot");
            Assert.Equal(room, PlayerBanState.RoomEntry.Expires);
            Assert.Equal("r", PlayerBanState.RoomEntry.Reason);
            Assert.True(PlayerBanState.IsActive(PlayerBanState.ChatGame));
            Assert.False(PlayerBanState.IsActive(PlayerBanState.ChatLobby));
            // The exact log line proves all three expiry times were read from the login answer.
            Assert.Contains($"PlayerMetadataLoginPatch: parsed login response - RoomEntry={room}, ChatGame={game}, ChatLobby={lobby}", H.Log);
        }

        [Fact]
        public void P27_TestServerHostReceivesTheGamesRequests()
        {
            H.Guest();
            Assert.Equal(H.Url, GameData.s.settings.host);
            Assert.Equal(H.Url + "playerUpdate.php", phpLogin.URL_playerUpdate);
            // The first two requests, in order, must be the app-id fetch and then the login.
            Assert.Equal(new[] { "getPhotonAppID.php", "login.php" }, H.Received.Select(r => r.endpoint).Take(2));
        }
    }
}
