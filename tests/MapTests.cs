/*
 * Plays inside a running match to check map objects and settings. Flags are grabbed on touch,
 * follow their carrier, return home after a timeout and can be taken over or dropped by another
 * player through RPCs. HUD objects are shown or hidden by game state and connection, graphics
 * toggles change the renderer and are saved and reapplied at the next match, and an automation
 * script runs its commands for the configured number of loops. Each test starts from H.Reset and
 * uses H to log in and start the match.
 */
using System.IO;
using System.Linq;
using AW3Patches;
using AW3Patches.Patches;
using LuxWater;
using Martian;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class MapTests
    {
        public MapTests() => H.Reset();

        [Fact]
        public void G2_TouchingTheEnemyFlagGrabsItThenItFollowsAndTimesOutHome()
        {
            // Rounds last 1000 seconds here so the round cannot end during the 200-second carry
            // timeout tested below.
            Plugin.RoundTimeOverrideSeconds.Value = 1000;
            H.Guest();
            H.Match();
            Flag[] flags = Object.FindObjectsOfType<Flag>();
            Flag own = flags.Single(f => f.teamName == TeamName.Red), flag = flags.Single(f => f.teamName == TeamName.Blue);
            Vector3 home = flag.tf.position;
            Transform indicator = Camera.main.transform.Find("carryFlag-blue");
            PlayerEntity carrier = Game.s.client.GetComponent<PlayerEntity>();
            Game.s.client.soldier = true;

            // Standing on your own team's flag must not grab it.
            carrier.tf.position = own.tf.position;
            H.Frames(0.1f);
            Assert.Null(carrier.flagAttached);
            carrier.tf.position = home;
            H.Frames(0.1f);
            Assert.Same(flag, carrier.flagAttached);
            // A carried flag shrinks to half size, its icon and trail are hidden and the carry
            // indicator on the camera is shown.
            Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), flag.tf.localScale);
            Assert.False(flag.icon.activeSelf);
            Assert.False(flag.tf.Find("Trail").gameObject.activeSelf);
            Assert.True(indicator.gameObject.activeSelf);
            Assert.Contains("rpcGrabFlag(blue) -> Others", PhotonCloud.SentRpcs);
            carrier.tf.position = new Vector3(10, 0, 5);
            H.Frames(0.1f);
            // The flag follows its carrier two units higher: a carrier at (10, 0, 5) puts it at
            // (10, 2, 5).
            Assert.Equal(new Vector3(10, 2, 5), flag.tf.position);

            // Up to 201 seconds of game time covers the 200-second carry limit; the flag then goes
            // home with full scale, its icon and base attachment back and a drop RPC sent.
            H.Until(() => Game.s.informText.text == "Blue Flag has Returned To Base!", 201f);
            Assert.Equal(home, flag.tf.position);
            Assert.Equal(Vector3.one, flag.tf.localScale);
            Assert.True(flag.icon.activeSelf && flag.attachedToBase);
            Assert.False(indicator.gameObject.activeSelf);
            Assert.Contains("rpcDropFlag(blue) -> Others", PhotonCloud.SentRpcs);
            // Stepping onto the flag's home right after the timeout must not grab it again.
            carrier.tf.position = home;
            H.Frames(0.1f);
            Assert.Null(carrier.flagAttached);
            // The failure message has to appear within 2.5 more seconds.
            H.Until(() => Game.s.informText.text == "You failed to deliver the Flag within 200 seconds!", 2.5f);
        }

        [Fact]
        public void G2_AnotherPlayersGrabTakesTheFlagOverAndItsDropSendsItHome()
        {
            H.Guest();
            H.Match();
            Flag flag = Object.FindObjectsOfType<Flag>().Single(f => f.teamName == TeamName.Blue);
            Vector3 home = flag.tf.position;
            PlayerEntity client = Game.s.client.GetComponent<PlayerEntity>();
            // The client stands on the blue flag first, so it is already carrying it when the
            // other player joins.
            client.tf.position = home;
            PhotonPlayer other = PhotonCloud.JoinOtherPlayer("Other", new ExitGames.Client.Photon.Hashtable());
            H.Frames(0.1f);
            PlayerEntity carrier = Object.FindObjectsOfType<Player>().Single(p => p.nickname == "Other").GetComponent<PlayerEntity>();
            carrier.tf.position = new Vector3(10, 0, 5);
            Assert.Same(flag, client.flagAttached);

            // A grab RPC from another player moves the flag to that player, the client lets go and
            // sends its own drop, and the only grab RPC sent is the client's earlier one.
            PhotonCloud.RPC(other, "rpcGrabFlag", "blue");
            H.Frames(0.1f);
            Assert.Same(carrier, flag.ownerPentity);
            Assert.Null(client.flagAttached);
            Assert.Equal("Other grabbed blue flag!", Game.s.informText.text);
            Assert.True(flag.icon.activeSelf && !flag.tf.Find("Trail").gameObject.activeSelf);
            Assert.Equal(new Vector3(10, 2, 5), flag.tf.position);
            Assert.Contains("rpcDropFlag(blue) -> Others", PhotonCloud.SentRpcs);
            Assert.Single(PhotonCloud.SentRpcs, r => r.StartsWith("rpcGrabFlag"));

            // The other player's drop sends the flag home without the client sending a second
            // drop.
            PhotonCloud.RPC(other, "rpcDropFlag", "blue");
            H.Frames(0.1f);
            Assert.True(flag.attachedToBase);
            Assert.Equal(home, flag.tf.position);
            Assert.Single(PhotonCloud.SentRpcs, r => r.StartsWith("rpcDropFlag"));
        }

        [Fact]
        public void G3_ObjectsFollowTheirStateAndNetStatusLists()
        {
            H.Guest();
            // With no side chosen yet, the battle HUD must stay hidden until chooseTeam.
            H.Match(team: null);
            Transform hud = CanvasGame.s.transform;
            GameObject battleHud = hud.Find("BattleHud").gameObject, offline = hud.Find("OfflineNotice").gameObject;
            Assert.False(battleHud.activeSelf);
            CanvasGame.s.chooseTeam("blue");
            Assert.True(battleHud.activeSelf);
            Assert.False(offline.activeSelf);
            // The battle HUD hides again at results; the offline notice tracks only the
            // connection.
            H.Until(() => Game.s.gameState == GameState.Results);
            Assert.False(battleHud.activeSelf);
            Assert.False(offline.activeSelf);
            PhotonNetwork.Disconnect();
            H.Frames(0.1f);
            Assert.True(offline.activeSelf);
            // Reconnecting must hide the offline notice again.
            PhotonNetwork.ConnectUsingSettings("160");
            H.Frames(0.1f);
            Assert.False(offline.activeSelf);
        }

        [Fact]
        public void G4_GraphicsPanelOpensFromThePauseMenuTogglesSavesAndAppliesAfterTheOptimizerStarts()
        {
            // Saved before the match, so the optimizer starts with trees off on this map.
            PlayerPrefs.SetString("RoomOption-TreesEnabled-Arena", "false");
            H.Guest();
            H.Match(team: null);
            // One frame lets the optimizer start before its state is read.
            H.Frames(0.1f);
            Optimizer optimizer = Optimizer.s;
            GraphicsPanel graphics = GraphicsPanel.s;
            // Looks the button up by name in the panel's toggle container each time it is used.
            Button Toggle(string name) => graphics.toggleBtnsContainer.Find(name).GetComponent<Button>();
            Assert.False(graphics.panel.activeSelf);
            Assert.False(optimizer.t.drawTreesAndFoliage);
            CanvasGame.s.transform.Find("PauseMenu/Graphics").GetComponent<Button>().onClick.Invoke();
            Assert.True(graphics.panel.activeSelf);

            // Each toggle is turned off once; its label must read OFF and its saved value must be
            // 0.
            foreach (string name in new[] { "Shadows", "Trees", "Details", "Reflections", "HD Water", "Ripples" })
            {
                Toggle(name).onClick.Invoke();
                Assert.Equal("OFF", Toggle(name).transform.Find("Val").GetComponent<Text>().text);
                Assert.Equal(0, PlayerPrefs.GetInt("GraphicsPanel." + name));
            }
            // With everything off: shadow distance drops to 1, detail density to 0, the reflection
            // probe and water projector are disabled, and simple water replaces advanced water.
            Assert.Equal(1f, QualitySettings.shadowDistance);
            Assert.False(optimizer.optimizeShadows);
            Assert.Equal(0f, optimizer.t.detailObjectDensity);
            Assert.False(Object.FindObjectOfType<ReflectionProbe>().enabled);
            Assert.False(optimizer.advancedWater.activeSelf);
            Assert.True(optimizer.simpleWater.activeSelf);
            Assert.False(GameManager.s.cam.GetComponent<LuxWater_ProjectorRenderer>().enabled);

            // Turning shadows back on restores the 150 shadow distance and quality level 4.
            Toggle("Shadows").onClick.Invoke();
            Assert.Equal(150f, QualitySettings.shadowDistance);
            Assert.Equal(4, QualitySettings.GetQualityLevel());
            Toggle("Trees").onClick.Invoke();
            Assert.True(optimizer.t.drawTreesAndFoliage);
            graphics.btnContinue.onClick.Invoke();
            Assert.False(graphics.panel.activeSelf);

            // Leaves and starts a new match to check what is reapplied once the new optimizer
            // starts: shadows keep 150, details, HD water and ripples stay off, and trees are off
            // again as the saved room option asks, even though the panel turned them on.
            GameManager.s.LeaveRoom(false);
            H.Until(() => MainMenu.s);
            H.Match(team: null);
            H.Frames(0.1f);
            Assert.Equal(150f, QualitySettings.shadowDistance);
            Assert.False(Optimizer.s.t.drawTreesAndFoliage);
            Assert.Equal(0f, Optimizer.s.t.detailObjectDensity);
            Assert.False(Optimizer.s.advancedWater.activeSelf);
            Assert.False(GameManager.s.cam.GetComponent<LuxWater_ProjectorRenderer>().enabled);
        }

        [Fact]
        public void P6_AutomationScriptPlaysTheGameLoopCountTimesAndQuits()
        {
            string script = Path.Combine(H.Root, "script.txt");
            // Sixteen lines give 14 commands: the comment and blank lines are skipped, while the
            // indented lowercase list_rooms is still read; CREATE_ROOM with no number must throw a
            // FormatException, and JUMP is unknown.
            File.WriteAllLines(script, new[] { "# a match", "", "LOGIN_GUEST", "  list_rooms", "CREATE_ROOM 0", "PICK_VEHICLE", "CHOOSE_TEAM red",
                "WAIT_FOR_BATTLE", "WAIT 1", "LEAVE_ROOM", "CREATE_ROOM 0", "ABORT_ROOM", "CREATE_ROOM", "JUMP", "LOGOUT", "QUIT" });
            Plugin.AutomationScriptPath.Value = script;
            // Two loops of the script; only the first CREATE_ROOM in each loop reaches battle, so
            // startClock is logged exactly twice.
            Plugin.AutomationLoopCount.Value = 2;
            Plugin.AutomationSettleSeconds.Value = 0.2f;
            Plugin.AutomationEnabled.Value = true;
            // The finally turns automation off so later tests never start it.
            try
            {
                AutomationRunner.StartIfEnabled();
                UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");
                // Up to 400 seconds of game time for both loops to finish.
                H.Until(() => H.Log.Contains("AutomationRunner: ALL ITERATIONS COMPLETE"), 400f);
            }
            finally { Plugin.AutomationEnabled.Value = false; }
            string log = H.Log;
            Assert.True(Application.isQuitting);
            Assert.Contains("loaded 14 command(s)", log);
            Assert.Contains("==== iteration 2/2 completed ====", log);
            Assert.DoesNotContain("timed out", log);
            // Splitting on the marker gives one more piece than it has matches, so 3 pieces means
            // 2 calls.
            Assert.Equal(2, log.Split("GameManager.startClock() call #").Length - 1);
            Assert.Contains("LIST_ROOMS - PhotonNetwork.connected=True, PhotonNetwork.insideLobby=True, PhotonNetwork.gameVersion=\"160\", 0 room(s) visible:", log);
            Assert.Contains("CREATE_ROOM threw: System.FormatException", log);
            Assert.Contains("unknown command \"JUMP\" - skipped", log);
            Assert.Contains("QUIT - calling Application.Quit()", log);
            // LOGOUT in the script must leave the game logged out.
            Assert.False(phpLogin.logged);
        }

        [Fact]
        public void P6_MissingScriptIsLoggedAndNothingRuns()
        {
            // A path that does not exist must disable automation before any iteration starts.
            Plugin.AutomationScriptPath.Value = "/no/such/script.txt";
            Plugin.AutomationEnabled.Value = true;
            try { AutomationRunner.StartIfEnabled(); }
            finally { Plugin.AutomationEnabled.Value = false; }
            Assert.Contains("AutomationRunner: script not found at \"/no/such/script.txt\" - automation disabled for this session.", H.Log);
            Assert.DoesNotContain("iteration", H.Log);
        }
    }
}
