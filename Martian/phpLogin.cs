/*
 * Gets the Photon AppID, region and newest game version from the web server, decrypts the AppID
 * and connects Photon, then logs the player in and loads the server's JSON answer into the static
 * player fields. Awake publishes the instance through s. Start then builds the endpoint URLs from
 * GameData.s.settings, so those settings must already be loaded, and starts the AppID request.
 * Every login attempt, whether an automatic re-login or a guest login, goes through
 * loginOnceAppID. It polls hasPhotonAppID and gives up once isUnableToConnect is set, so a login
 * form is only posted after the AppID step has succeeded. logout clears the same statics and the
 * saved login.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Martian
{
    /// <summary>
    /// Talks to the game's web server: the Photon AppID and version check, login and the saved
    /// player data. The statics hold the logged-in player.
    /// </summary>
    public class phpLogin : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last phpLogin to wake is the one other code reaches, such as the
        /// guest button that Scenes.BuildMenu wires to phpLogin.s.playAsGuest.
        /// </summary>
        public static phpLogin s;

        public static string URL_getPhotonAppID = "";
        public static string URL_login = "";
        public static string URL_playerUpdate = "";
        public static string URL_reportPlayer = "";
        public static string phpChatPath = "";

        /// <summary>
        /// These statics outlive the scene. A menu built again after a login still sees logged as
        /// true and skips the automatic re-login in Start.
        /// </summary>
        public static bool logged;
        public static bool isGuest;
        public static string formLogin = "";
        public static string formNickname = "";
        public static string loggedWithIP = "";
        public static int xp;
        public static int xpNeeded;
        public static int curXP;
        public static int initXP;
        public static int curLevel;
        public static int curRank;
        public static bool chatBanned;

        /// <summary>The AES key and IV the server encrypts the AppID with.</summary>
        const string appIdKeyHex = "0000000000000000000000000000000000000000000000000000000000000000";
        const string appIdIvHex = "00000000000000000000000000000000";

        /// <summary>Shown by LoginPanel once set.</summary>
        [NonSerialized] public string formText = "";

        /// <summary>
        /// Set by any failed step: an error, a malformed answer or a version that is too old. A
        /// waiting loginOnceAppID checks it every frame and stops.
        /// </summary>
        bool isUnableToConnect;
        /// <summary>
        /// Only set after the AppID has been decrypted and the version accepted, just before init
        /// connects Photon.
        /// </summary>
        bool hasPhotonAppID;

        [Serializable]
        class SavedPlayerData
        {
            public string login;
            public string nickname;
            public string loggedWithIP;
            public int xp;
            public int level;
            public int rank;
            public bool chatBanned;
        }

        void Awake()
        {
            s = this;
        }

        void Start()
        {
            string host = GameData.s.settings.host.TrimEnd('/') + "/";
            URL_getPhotonAppID = host + "getPhotonAppID.php";
            URL_login = host + "login.php";
            URL_playerUpdate = host + "playerUpdate.php";
            URL_reportPlayer = host + "reportPlayer.php";
            phpChatPath = host;

            // The request runs as a coroutine, so Start continues at once. A login started below
            // only waits for this request through hasPhotonAppID.
            StartCoroutine(getPhotonAppID());

            // A saved account logs in again on its own, once the AppID has come.
            string savedLogin = PlayerPrefs.GetString("login");
            if (!logged && savedLogin.Length > 0)
            {
                // Only formLogin is taken from PlayerPrefs. The nickname sent is whatever
                // formNickname holds, and readSavedPlayerData replaces it with the server's value.
                isGuest = false;
                formLogin = savedLogin;
                StartCoroutine(loginOnceAppID());
            }
        }

        public static byte[] FromHexString(string hex) => Convert.FromHexString(hex);

        /// <summary>Decrypts base64 AES-CBC text with a 32-byte key and a 16-byte IV.</summary>
        public static string DecryptMessage(string cipherText, byte[] key, byte[] iv)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            // Aes.Create defaults to PKCS7 padding. Text that is not valid base64, or whose
            // padding does not check out with this key and IV, throws instead of returning.
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), iv));
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here, which is why the name is trimmed and lowercased
        /// first, so " EU " parses as eu. Any name that still does not parse falls back to eu.
        /// </summary>
        CloudRegionCode getCloudRegionByName(string name) =>
            Enum.TryParse(name.Trim().ToLowerInvariant(), out CloudRegionCode code) ? code : CloudRegionCode.eu;

        /// <summary>
        /// Answer: "&lt;AppID encrypted, base64&gt;~&lt;region&gt;~&lt;newest version&gt;". An older game
        /// version shows the download message and does not connect.
        /// </summary>
        public IEnumerator getPhotonAppID()
        {
            WWW www = new WWW(URL_getPhotonAppID);
            yield return www;

            if (www.hasError())
            {
                unableToConnect(www.error);
                yield break;
            }

            // The answer must have at least three '~'-separated parts, and any extra parts are
            // ignored. A reply with no '~', such as one starting with "inform-", gives a single
            // part and is reported as malformed.
            string[] values = www.text().Split('~');
            if (values.Length < 3)
            {
                unableToConnect("Malformed photon region data");
                yield break;
            }

            // The key and IV must match what the server encrypted with. The AppID is stored in the
            // Photon settings that init's ConnectUsingSettings uses.
            PhotonNetwork.PhotonServerSettings.AppID = DecryptMessage(values[0], FromHexString(appIdKeyHex), FromHexString(appIdIvHex));
            PhotonNetwork.PhotonServerSettings.PreferredRegion = getCloudRegionByName(values[1]);

            // The versions are compared as integers, not as text, so 99 is older than 161. A game
            // at 160 against a server at 161 shows the message and sets isUnableToConnect, which
            // also ends any waiting login.
            if (int.Parse(Game.gameVersion) < int.Parse(values[2]))
            {
                isUnableToConnect = true;
                LoginPanel.s.txtInfo.text = "You are using version: " + Game.gameVersion + "\nPlease download version: " + values[2];
                yield break;
            }

            // Set before init so that a waiting loginOnceAppID leaves its loop on its next frame.
            hasPhotonAppID = true;
            init();
        }

        public void unableToConnect(string error)
        {
            isUnableToConnect = true;
            formText = "Unable to connect to the server: " + error;
            Debug.LogWarning(formText);
        }

        /// <summary>Connects Photon with the settings' version, unless already connected.</summary>
        public void init()
        {
            if (!PhotonNetwork.connected)
                PhotonNetwork.ConnectUsingSettings(GameData.s.settings.photonVersion);
        }

        public void playAsGuest()
        {
            isGuest = true;
            // Random.Range with ints excludes the maximum, so a guest login is always "guest"
            // followed by six digits, from 100000 to 999999.
            formLogin = "guest" + UnityEngine.Random.Range(100000, 1000000);
            // A nickname stored under the "nickname" key takes priority. Without one, the
            // generated guest login is also the nickname.
            formNickname = PlayerPrefs.GetString("nickname", formLogin);
            StartCoroutine(loginOnceAppID());
        }

        /// <summary>Logs in once the AppID has come; without it (old version, server message, connection error) nothing is posted.</summary>
        IEnumerator loginOnceAppID()
        {
            // Polls once per frame with yield return null. There is no timeout apart from
            // isUnableToConnect.
            while (!hasPhotonAppID)
            {
                if (isUnableToConnect)
                    yield break;
                yield return null;
            }
            // Yielding the IEnumerator runs Login as a nested coroutine, so loginOnceAppID ends
            // when Login does.
            yield return Login();
        }

        public IEnumerator Login()
        {
            WWWForm form = new WWWForm();
            form.AddField("login", formLogin);
            form.AddField("nickname", formNickname);
            form.AddField("guest", isGuest ? 1 : 0);
            form.AddField("gameVersion", Game.gameVersion);
            UnityWebRequest www = UnityWebRequest.Post(URL_login, form);
            yield return www.SendWebRequest();

            if (www.hasError())
            {
                unableToConnect(www.error);
            }
            else if (readSavedPlayerData(www.text()))
            {
                // Only account logins are saved, so Start never tries to log a guest in again
                // automatically.
                if (!isGuest)
                    PlayerPrefs.SetString("login", formLogin);
                // formNickname has just been replaced by the server's nickname inside
                // readSavedPlayerData, so Photon gets the stored name and not the one typed in.
                PhotonNetwork.playerName = formNickname;
                SplashUI.s.showLobby();
                SplashUI.s.updateUI();
            }
            else
            {
                // Any answer that is not a player's JSON ends up here unchanged, for example
                // "error-nologin".
                formText = "Login failed: " + www.text();
            }
        }

        /// <summary>Fills the player statics from the server's answer; false when it holds no player.</summary>
        public bool readSavedPlayerData(string webdata)
        {
            SavedPlayerData data;
            try
            {
                // JsonUtility throws ArgumentException on text that is not JSON, such as
                // "dberror-8". JSON that lacks some fields leaves them at their defaults.
                data = JsonUtility.FromJson<SavedPlayerData>(webdata);
            }
            catch (ArgumentException)
            {
                return false;
            }
            // A missing or empty login means the answer holds no player, so none of the statics
            // are touched.
            if (data == null || string.IsNullOrEmpty(data.login))
                return false;

            formLogin = data.login;
            formNickname = data.nickname ?? "";
            loggedWithIP = data.loggedWithIP ?? "";
            // All three XP values start equal to the server's total.
            xp = curXP = initXP = data.xp;
            curLevel = data.level;
            curRank = data.rank;
            // This is the XP needed for the next level: a player at level 4 gets
            // calcXPNeededForLevel(5).
            xpNeeded = Game.calcXPNeededForLevel(curLevel + 1);
            chatBanned = data.chatBanned;
            // Set last, so logged is only true after every field above has been filled.
            logged = true;
            return true;
        }

        public static void logout()
        {
            logged = false;
            isGuest = false;
            formLogin = formNickname = loggedWithIP = "";
            xp = xpNeeded = curXP = initXP = curLevel = curRank = 0;
            // Removing the key stops Start from logging this account in again automatically.
            PlayerPrefs.DeleteKey("login");
            // Uses Unity's null check, so logging out in a scene without a SplashUI only resets
            // the state.
            if (SplashUI.s)
            {
                SplashUI.s.init();
                SplashUI.s.updateUI();
            }
        }
    }
}
