using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>
    /// Game-wide state: versions, play mode, screen preferences, the local player, the game state
    /// and its rounds. Awake publishes this instance as the static s.
    /// </summary>
    public class Game : MonoBehaviour
    {
        public static Game s;

        public static string gameVersion = "160";
        public static string displayVersion = "";
        public static string playMode = "Multiplayer";
        public static bool isMultiplayer = true;
        public static ArenaMode arenaMode;
        public static float xpCoef = 1f;

        public static event Action<GameState> onStateChange;

        public bool isPlayLevel;
        public ArenaMode levelArenaMode;
        public bool fullscreenBtnEnabled = true;
        public Text informText;
        public Text informBottomText;
        public int xpPerRound = 100;

        [NonSerialized] public Player client;
        [NonSerialized] public int round;

        public bool hasClient => client != null;

        GameState _gameState;

        /// <summary>Every assignment raises onStateChange.</summary>
        public GameState gameState
        {
            get { return _gameState; }
            set
            {
                _gameState = value;
                onStateChange?.Invoke(value);
            }
        }

        public Resolution[] screenResolutions => Screen.resolutions;

        /// <summary>Zero means "nothing saved"; until a choice is saved the largest resolution is taken.</summary>
        public int playerPreferredScreenResolutionIndexPlusOne =>
            PlayerPrefs.GetInt("ScreenResolutionIndexPlusOne", screenResolutions.Length);

        /// <summary>Total XP at which a level is reached: 500 for level 1, 1,500 for level 2, 3,000 for level 3.</summary>
        public static int calcXPNeededForLevel(int level) => 500 * level * (level + 1) / 2;

        void Awake()
        {
            s = this;
            displayVersion = gameVersion;
            if (isPlayLevel)
                arenaMode = levelArenaMode;
        }

        public void setPlayerPreferredScreenResolutionIndex(int indexPlusOne)
        {
            PlayerPrefs.SetInt("ScreenResolutionIndexPlusOne", indexPlusOne);
        }

        public void applyPlayerPreferredScreenResolutionToFullScreen()
        {
            Resolution res = screenResolutions[Mathf.Clamp(playerPreferredScreenResolutionIndexPlusOne - 1, 0, screenResolutions.Length - 1)];
            Screen.SetResolution(res.width, res.height, true);
        }

        public void setCursor(bool visible)
        {
            Cursor.visible = visible;
            Cursor.lockState = visible ? CursorLockMode.None : CursorLockMode.Locked;
        }

        public void inform(string msg, float seconds = 2f)
        {
            show(informText, msg, seconds);
        }

        public void informBottom(string msg, float seconds)
        {
            show(informBottomText, msg, seconds);
        }

        /// <summary>Shows the message until a later one replaces it or its time runs out.</summary>
        void show(Text target, string msg, float seconds)
        {
            print(msg);
            if (target == null)
                return;
            target.text = msg;
            StartCoroutine(clearAfter(target, msg, seconds));
        }

        IEnumerator clearAfter(Text target, string msg, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (target != null && target.text == msg)
                target.text = "";
        }

        public void startFirstRound()
        {
            round = 1;
            gameState = GameState.Started;
        }

        public void beginNextRound()
        {
            round++;
            gameState = GameState.Started;
        }

        /// <summary>
        /// Credits the round's XP, raises the level while the XP reaches the next one, and posts the
        /// new total to playerUpdate.php.
        /// </summary>
        public void saveClientXP()
        {
            phpLogin.curXP += xpPerRound;
            phpLogin.xp = phpLogin.curXP;
            while (phpLogin.xp >= calcXPNeededForLevel(phpLogin.curLevel + 1))
                phpLogin.curLevel++;
            phpLogin.xpNeeded = calcXPNeededForLevel(phpLogin.curLevel + 1);
            StartCoroutine(postClientXP());
        }

        IEnumerator postClientXP()
        {
            WWWForm form = new WWWForm();
            form.AddField("hash", "");
            form.AddField("login", phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin);
            form.AddField("nickname", phpLogin.formNickname);
            form.AddField("xp", phpLogin.curXP);
            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_playerUpdate, form);
            yield return www.SendWebRequest();
            if (www.hasError())
                Debug.LogWarning("saveClientXP: " + www.error);
        }
    }
}
