/*
 * Runs a match in the map scene. Start publishes the local login and upgrades as Photon custom
 * properties, makes objects for players already in the room, starts two coroutines and opens the
 * team picker. startCountdown waits for the Battle state set by the team picker, then alternates
 * rounds and results while connected. slowPhotonUpdate checks for inactivity once a second.
 * LeaveRoom ends in OnLeftRoom, which loads the menu whether or not Photon manages to leave.
 */
using System.Collections;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>
    /// Runs the match in the map scene: the round clock, results between rounds, the inactivity
    /// check, and leaving the room back to the menu.
    /// </summary>
    public class GameManager : Photon.MonoBehaviour
    {
        public static GameManager s;

        public Camera cam;
        public float countdownSeconds = 3f;
        public float resultsSeconds = 5f;
        public float inactivityKickSeconds = 300f;

        [System.NonSerialized] public bool leavingRoom;

        void Awake()
        {
            s = this;
        }

        void Start()
        {
            // Publishes loggedWithIP when it is non-empty and formLogin otherwise.
            // Player.postReport later reads this "login" property from the reported player's
            // owner.
            setMyCustomProp("login", phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin);
            setMyCustomProp("upgrades", PlayerPrefs.GetString("upgrades", ""));
            // Photon's connect callback fires only for players who arrive later, so players
            // already in the room are passed through it here by hand.
            foreach (PhotonPlayer other in PhotonNetwork.playerList)
                if (!other.IsLocal)
                    OnPhotonPlayerConnected(other);
            startClock();
            CanvasGame.s.showChooseTeam();
        }

        public void startClock()
        {
            StartCoroutine(startCountdown());
            StartCoroutine(slowPhotonUpdate());
        }

        /// <summary>Once a side is chosen: a countdown, then rounds of totalTimePerRound seconds each, with results between them.</summary>
        IEnumerator startCountdown()
        {
            while (Game.s.gameState != GameState.Battle)
                yield return null;
            yield return new WaitForSeconds(countdownSeconds);
            Game.s.startFirstRound();
            while (PhotonNetwork.connected)
            {
                GameData.Settings settings = GameData.s.settings;
                // Settings are re-read every round, and the editor uses its own round length. For
                // example, a totalTimePerRound of 450 waits 450 seconds before XP is saved and
                // results are shown.
                yield return new WaitForSeconds((float)(Application.isEditor ? settings.editorTimePerRound : settings.totalTimePerRound));
                Game.s.saveClientXP();
                // Waiting on showResults means the next round's timer starts only after the
                // results close and the next round begins.
                yield return showResults();
            }
        }

        /// <summary>Kicks the local player after inactivityKickSeconds of a round without moving.</summary>
        IEnumerator slowPhotonUpdate()
        {
            float idle = 0;
            while (PhotonNetwork.connected)
            {
                yield return new WaitForSeconds(1f);
                PlayerEntity pe = Game.s.hasClient ? Game.s.client.GetComponent<PlayerEntity>() : null;
                // The count grows only while the state is Started and the client moves slower than
                // 0.1; any other check resets it to 0. With the default of 300, the kick comes on
                // the 301st straight idle check.
                idle = Game.s.gameState == GameState.Started && pe != null && pe.curVelMag < 0.1f ? idle + 1 : 0;
                if (idle > inactivityKickSeconds)
                {
                    Game.s.client.netPlayer.kickPlayer();
                    // Checking stops after a kick, because the player is leaving the room.
                    yield break;
                }
            }
        }

        /// <summary>A row per player for resultsSeconds, then the next round.</summary>
        public IEnumerator showResults()
        {
            Game.s.gameState = GameState.Results;
            ResultsScreen results = ResultsScreen.s;
            results.mainPanel.SetActive(true);
            foreach (PhotonPlayer player in PhotonNetwork.playerList)
            {
                Text row = Instantiate(results.rowPrefab, results.playerResultsParentTF);
                row.text = player.NickName;
            }
            yield return new WaitForSeconds(resultsSeconds);
            // The rows are cleared so the next results screen starts empty.
            results.playerResultsParentTF.DestroyChildren();
            results.mainPanel.SetActive(false);
            Game.s.beginNextRound();
        }

        public void LeaveRoom(bool doSwitchTeam)
        {
            print("LeaveRoom(doSwitchTeam=" + doSwitchTeam + ")");
            leavingRoom = true;
            // If Photon refuses to leave, OnLeftRoom is called directly so the menu still loads.
            // Otherwise, Photon's own OnLeftRoom callback loads it.
            if (!PhotonNetwork.LeaveRoom())
                OnLeftRoom();
        }

        public void OnLeftRoom()
        {
            SceneManager.LoadScene("Menu");
        }

        /// <summary>Another machine's player gets an object here, so its RPCs run on it.</summary>
        void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
        {
            GameObject go = Instantiate(CanvasGame.s.playerPrefab);
            go.GetComponent<PhotonView>().owner = newPlayer;
            go.GetComponent<Player>().nickname = newPlayer.NickName;
        }

        void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
        {
            // Destroys every view owned by the departed player, including the object made for it
            // in OnPhotonPlayerConnected.
            foreach (PhotonView view in FindObjectsOfType<PhotonView>())
                if (view.owner == otherPlayer)
                    Destroy(view.gameObject);
        }

        public void setMyCustomProp(string key, object value)
        {
            // Sends a one-entry table, so only this key is set.
            PhotonNetwork.player.SetCustomProperties(new Hashtable { { key, value } });
        }
    }
}
