/*
 * Provides the map scene's team picker. showChooseTeam opens the panel and frees the cursor.
 * chooseTeam spawns the local player on first use, sets its side, moves it to that side's spawn
 * and publishes the team. It then sets the Battle state that GameManager's countdown is waiting
 * for.
 */
using System;
using UnityEngine;

namespace Martian
{
    /// <summary>The map scene's HUD: choosing a side spawns the local player and starts the battle.</summary>
    public class CanvasGame : MonoBehaviour
    {
        public static CanvasGame s;

        public GameObject chooseTeamPanel;
        public GameObject playerPrefab;
        public Transform redSpawn;
        public Transform blueSpawn;

        void Awake()
        {
            s = this;
        }

        public void showChooseTeam()
        {
            chooseTeamPanel.SetActive(true);
            Game.s.gameState = GameState.ChooseTeam;
            Game.s.setCursor(true);
        }

        /// <summary>team is "red" or "blue".</summary>
        public void chooseTeam(string team)
        {
            // Parsing ignores case, so "red", "Red" and "RED" all give TeamName.Red. On failure,
            // the panel stays open and nothing else changes.
            if (!Enum.TryParse(team, true, out TeamName teamName))
            {
                Debug.LogError("chooseTeam: unknown team \"" + team + "\"");
                return;
            }
            chooseTeamPanel.SetActive(false);
            Game.s.setCursor(false);

            // The player object is created only once. Later calls reuse Game.s.client and change
            // only its side and position.
            if (!Game.s.hasClient)
            {
                GameObject go = Instantiate(playerPrefab);
                Player player = go.GetComponent<Player>();
                player.nickname = phpLogin.formNickname;
                player.curLevel = phpLogin.curLevel;
                player.curXP = phpLogin.curXP;
                player.isClient = true;
                go.GetComponent<PhotonView>().owner = PhotonNetwork.player;
                Game.s.client = player;
            }
            Game.s.client.team = teamName;
            Game.s.client.enemyTeamName = teamName == TeamName.Red ? TeamName.Blue : TeamName.Red;
            Game.s.client.transform.position = (teamName == TeamName.Red ? redSpawn : blueSpawn).position;
            // The team is published in lowercase, for example "blue", which is a form that
            // chooseTeam itself accepts.
            GameManager.s.setMyCustomProp("team", teamName.ToString().ToLower());
            Game.s.gameState = GameState.Battle;
        }
    }
}
