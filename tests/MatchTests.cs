/*
 * Runs whole rounds and checks what happens around them. It covers the log breadcrumbs for rounds,
 * results, leaving and kicks; the automatic side pick with chat held back until then; chat bans;
 * the report and moderation panel; per-round telemetry sent with the ping; post-round hard and
 * room-entry bans; leaving during results; which chat lines are logged; the configured round
 * length; and the beacon's player properties. Tests seed bans or change store accounts through H
 * and use PhotonCloud to add other players, rooms and RPCs.
 */
using System.Globalization;
using System.Linq;
using AW3Patches;
using AW3Patches.Patches;
using Martian;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Tests
{
    public class MatchTests
    {
        public MatchTests() => H.Reset();

        [Fact]
        public void P3_BreadcrumbsForRoundsResultsLeaveAndKick()
        {
            H.Guest();
            H.Match();
            // Round 2 means the first three-second round has ended and the next one started, so
            // the start, results and next-round breadcrumbs are all in the log.
            H.Until(() => Game.s.round == 2);
            // Kicking the client's own player has to take it back to the main menu through
            // LeaveRoom and OnLeftRoom.
            Game.s.client.netPlayer.kickPlayer();
            H.Until(() => MainMenu.s);
            string log = H.Log;
            Assert.Contains("GameManager.startClock() call #", log);
            Assert.Contains("GameManager.showResults() coroutine RESUME #", log);
            Assert.Contains("GameManager.showResults() coroutine MoveNext() returned (still running=False)", log);
            Assert.Contains("Game.beginNextRound() EXIT (completed without throwing)", log);
            Assert.Contains("mgNetPlayer.kickPlayer() called on \"Player(Clone)\"", log);
            Assert.Contains("GameManager.LeaveRoom(doSwitchTeam=False) ENTER - leavingRoom=False", log);
            Assert.Contains("GameManager.LeaveRoom(doSwitchTeam=False) EXIT (synchronous part returned without throwing) - leavingRoom=True", log);
            Assert.Contains("GameManager.OnLeftRoom() fired", log);
        }

        [Fact]
        public void P7_SideIsPickedAfterTenRealSecondsAndChatIsHeldMeanwhile()
        {
            H.Guest();
            H.Match(team: null);
            PhotonPlayer other = PhotonCloud.JoinOtherPlayer("Other", new Hashtable());
            H.Frames(0.1f);
            // Sent while the team-choice panel is open, so it has to be blocked.
            PhotonCloud.RPC(other, "ReceiveProtectedChatMessage", "Other", "held");
            // Match returns once the panel is open; 0.1 + 9.4 = 9.5 seconds of frames is still
            // short of the 10-second auto pick.
            H.Frames(9.4f);
            Assert.True(CanvasGame.s.chooseTeamPanel.activeSelf);
            // The blocked message is dropped, not queued: later the chat holds only the message
            // sent after the pick.
            Assert.Equal("", mgChat.s.messagesText.text);
            Assert.Contains("blocked an incoming chat message while chooseTeamPanel is active", H.Log);
            // 0.6 more makes 10.1 seconds, so the side is now picked for the player and the battle
            // begins.
            H.Frames(0.6f);
            Assert.False(CanvasGame.s.chooseTeamPanel.activeSelf);
            Assert.True(Game.s.hasClient);
            Assert.Equal(GameState.Battle, Game.s.gameState);
            Assert.Contains("no side chosen within 10s, auto-picking", H.Log);
            PhotonCloud.RPC(other, "ReceiveProtectedChatMessage", "Other", "shown");
            H.Frames(0.1f);
            Assert.Equal("Other: shown", mgChat.s.messagesText.text);
        }

        [Fact]
        public void P11_InRoomChatBanLocksTheFieldAndBlocksSendingUntilItEnds()
        {
            string until = H.Ban(5);
            // Game-chat ban ending five hours from now, seeded for this account before login.
            H.Reset(store => store.bans["pilot"] = new() { ["banChatGame"] = new GameServer.Ban { expires = until } });
            H.Login("pilot");
            H.Match();
            InputField field = mgChat.s.inputField;
            // While banned, the chat field is locked and shows the end time, and SendChat sends no
            // RPC.
            Assert.False(field.interactable);
            Assert.Equal("Chat Ban until " + until, field.text);
            mgChat.s.SendChat(PhotonTargets.All);
            Assert.Empty(PhotonCloud.SentRpcs);
            // Moving the expiry an hour into the past ends the ban; one frame later the field must
            // be unlocked and empty.
            PlayerBanState.ChatGame.Expires = H.Ban(-1);
            H.Frames(0.1f);
            Assert.True(field.interactable);
            Assert.Equal("", field.text);
            field.text = "gg";
            mgChat.s.SendChat(PhotonTargets.All);
            H.Frames(0.1f);
            // The chat line shows the sender's nickname, Pilot, for the pilot login.
            Assert.Equal("Pilot: gg", mgChat.s.messagesText.text);
            Assert.Contains("ReceiveProtectedChatMessage(Pilot, gg) -> All", PhotonCloud.SentRpcs);
        }

        [Fact]
        public void P14_ReportReasonsModeratorBansAndKickOnceMaster()
        {
            H.Login("moderator");
            // Moderator status arrives after login, so the test waits for it.
            H.Until(() => SuperChat.s.isMod);
            // The room's owner, Offender, carries the pilot login, so the reports and bans below
            // are filed against that account.
            PhotonPlayer owner = PhotonCloud.AddRoom("Their room", "160", 10, "Offender");
            owner.CustomProperties["login"] = "pilot";
            H.Until(() => SplashUI.s.roomBtnsParentTF.childCount == 1);
            // Joins the room through its button in the room list, then goes through the garage and
            // into the map like a normal join.
            SplashUI.s.roomBtnsParentTF.GetComponentInChildren<Button>().onClick.Invoke();
            H.Until(() => GarageUI.s != null);
            MainMenu.s.loadChosenMap();
            H.Until(() => CanvasGame.s && CanvasGame.s.chooseTeamPanel.activeSelf);
            CanvasGame.s.chooseTeam("blue");
            Player offender = Object.FindObjectsOfType<Player>().Single(p => !p.isClient);
            Assert.Equal("Offender", offender.nickname);
            ReportPanel panel = CanvasGame.s.transform.Find("ReportPanel").GetComponent<ReportPanel>();
            Button report = CanvasGame.s.transform.Find("PauseMenu/Report").GetComponent<Button>();

            report.onClick.Invoke();
            panel.playerBtnsContainer.GetComponentsInChildren<Button>().Single().onClick.Invoke();
            H.Frames(0.1f);
            string[] labels = panel.btnsContainer.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
            // A moderator sees all six reasons, each label starting with the offender's name and
            // "[0]" on its own line.
            Assert.Equal(new[] { "Is Causing Trouble", "Not Cool", "Sus", "Room Ban", "Chat Ban", "Kick" }.Select(r => "Offender - [0]\n" + r), labels);
            Button Pick(string reason) => panel.btnsContainer.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text.EndsWith(reason));

            // A plain report closes the panel and marks the player as reported.
            Pick("Not Cool").onClick.Invoke();
            Assert.False(panel.gameObject.activeSelf);
            Assert.True(offender.reported);
            // Reopens the panel on the offender's confirm step so another reason can be picked.
            void Confirm()
            {
                panel.open();
                panel.showConfirmPanel(offender);
                H.Frames(0.1f);
            }
            foreach (string ban in new[] { "Room Ban", "Chat Ban" })
            {
                Confirm();
                Pick(ban).onClick.Invoke();
            }
            SuperChat.s.isMod = false;
            Confirm();
            // Without moderator status only three buttons are offered.
            Assert.Equal(3, panel.btnsContainer.childCount);
            SuperChat.s.isMod = true;
            Confirm();
            Pick("Kick").onClick.Invoke();
            // After the kick the owner leaves the room and the offender's object is destroyed,
            // which Unity's == reports as null; the client then becomes master.
            H.Until(() => !PhotonNetwork.playerList.Contains(owner) && offender == null);
            Assert.True(PhotonNetwork.isMasterClient);
            // Sorted types of the four reports filed above: two bans, one kick and one Not Cool.
            Assert.Equal(new[] { "banChatGame", "banRoomEntry", "kick", "notcool" }, H.Store.reports.Select(r => r["type"]).Order());
            Assert.All(H.Store.reports, r => Assert.Equal("pilot", r["reportLogin"]));
            System.DateTime Expires(string type) => System.DateTime.ParseExact(H.Store.bans["pilot"][type].expires, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
            // Room ban must end one hour from now and chat ban 24 hours from now, within 5
            // seconds.
            Assert.Equal(System.DateTime.UtcNow.AddHours(1), Expires("banRoomEntry"), System.TimeSpan.FromSeconds(5));
            Assert.Equal(System.DateTime.UtcNow.AddHours(24), Expires("banChatGame"), System.TimeSpan.FromSeconds(5));
            Assert.Contains("ModerationReport: kick - CloseConnection(\"Offender\") sent=True", H.Log);

            // A Player with no Photon player behind it, so the kick can only log that it found
            // none.
            Player bot = new GameObject("Bot").AddComponent<Player>();
            bot.nickname = "Bot";
            ModerationReport.SendKick(bot);
            H.Until(() => H.Log.Contains("ModerationReport: kick - no PhotonPlayer for \"Bot\""));
        }

        [Fact]
        public void P20_TelemetryIsSentWithThePingAndResetEachRound()
        {
            H.Guest();
            H.Match();
            PhotonCloud.JoinOtherPlayer("Target", new Hashtable());
            H.Frames(0.1f);
            Player target = Object.FindObjectsOfType<Player>().Single(p => p.nickname == "Target");
            PlayerEntity me = Game.s.client.GetComponent<PlayerEntity>();
            // doDamage must report the full 30 dealt; the client then takes 10 itself.
            Assert.Equal(30f, Game.s.client.doDamage(target.GetComponent<PlayerEntity>(), 30f));
            me.addHealth(-10f);
            // Twenty moves of one unit, each over one 0.05-second frame, give the travelled
            // distance of 20 checked below.
            for (int i = 0; i < 20; i++)
            {
                me.transform.position += new Vector3(1, 0, 0);
                H.Frames(0.05f);
            }
            // Frames stop at each round's end until its ping has arrived, so pings arrive in order.
            bool Pinged(int n) => System.Threading.SpinWait.SpinUntil(() => H.Received.Count(r => r.form.ContainsKey("mDist")) == n, 5000);
            H.Until(() => Game.s.gameState == GameState.Results);
            Assert.True(Pinged(1));
            var form = H.Received.First(r => r.form.ContainsKey("mDist")).form;
            // Damage totals are sent with one decimal.
            Assert.Equal("30.0", form["mDmgDealt"]);
            Assert.Equal("10.0", form["mDmgTaken"]);
            Assert.Equal(20f, float.Parse(form["mDist"], CultureInfo.InvariantCulture), 0);
            Assert.Equal(50f, float.Parse(form["mMaxSpd"], CultureInfo.InvariantCulture), 0);
            Assert.True(float.Parse(form["pRatioFixed"], CultureInfo.InvariantCulture) > 0);
            // The round's end brings two playerUpdate posts, after which the account holds 100 xp.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => H.Received.Count(r => r.endpoint == "playerUpdate.php") == 2, 5000));
            Assert.Equal(100, H.Store.Find(phpLogin.formLogin).xp);
            H.Until(() => Game.s.round == 2 && Game.s.gameState == GameState.Results);
            Assert.True(Pinged(2));
            form = H.Received.Last(r => r.form.ContainsKey("mDist")).form;
            // All three counters are zero in round 2, so they were reset when the round began.
            Assert.Equal(new[] { "0.0", "0.0", "0.0" }, new[] { form["mDmgDealt"], form["mDmgTaken"], form["mDist"] });
        }

        [Fact]
        public void P21_HardBanAfterTheRoundSuspendsAndQuitsAfterThreeSeconds()
        {
            H.Guest();
            H.Match();
            // Hard-banned on the server after the round started, so only the post-round check can
            // notice it.
            H.Store.Find(phpLogin.formLogin).hardBanned = true;
            H.Until(() => Game.s.informBottomText.text == "Account suspended. Closing...");
            // The suspension notice comes first; quitting follows about three seconds later.
            Assert.False(Application.isQuitting);
            H.Until(() => Application.isQuitting, 3.1f);
            Assert.Contains("PostRoundBanCheck: calling Application.Quit() now", H.Log);
        }

        [Fact]
        public void P21_ActiveRoomEntryBanLeavesTheRoomOnce()
        {
            H.Login("pilot");
            H.Match();
            // A room-entry ban added during the match; the post-round check must leave the room.
            H.Store.bans["pilot"] = new() { ["banRoomEntry"] = new GameServer.Ban { expires = H.Ban(1) } };
            H.Until(() => MainMenu.s);
            // Skipping the text before the first match leaves one piece per match, so exactly one
            // means the ban was handled once.
            Assert.Single(H.Log.Split("room-entry ban active").Skip(1));
            Assert.False(PhotonNetwork.inRoom);
        }

        [Fact]
        public void P22_LeavingDuringResultsStopsThemAndHidesThePanel()
        {
            H.Guest();
            H.Match();
            H.Until(() => ResultsScreen.s.mainPanel.activeSelf);
            H.Frames(0.1f);
            // A results row taken before leaving, to check it is destroyed.
            Transform row = ResultsScreen.s.playerResultsParentTF.GetChild(0);
            CanvasGame.s.transform.Find("PauseMenu/Leave").GetComponent<Button>().onClick.Invoke();
            Assert.False(ResultsScreen.s.mainPanel.activeSelf);
            Assert.Contains("Results panel also still active - cleaning up", H.Log);
            Engine.Frame(0.05f);
            // One frame later the row is destroyed, which Unity's == reports as null.
            Assert.True(row == null);
            // Leaving during results must stop them before a next round starts.
            Assert.DoesNotContain("Game.beginNextRound() EXIT", H.Log);
        }

        [Fact]
        public void P23_SentChatLinesAreLoggedButCommandsAreNot()
        {
            H.Guest();
            H.Match(team: null);
            InputField field = mgChat.s.inputField;
            void Type(string line)
            {
                field.text = line;
                // Sets the text and fires onEndEdit, as finishing an edit in the field does.
                field.onEndEdit.Invoke(field.text);
            }
            // Typed before a side is chosen, so it must not be logged.
            Type("before a side");
            CanvasGame.s.chooseTeam("red");
            // Of these, only "hello room" and the unknown "/nosuchcommand" are logged; the blank
            // line and the known command /ping are not.
            foreach (string line in new[] { "hello room", "   ", "/ping", "/nosuchcommand" })
                Type(line);
            H.Until(() => H.Store.roomChat.Count == 2);
            // Half a second more shows no further lines arrive after the two expected.
            H.Frames(0.5f);
            Assert.Equal(new[] { "/nosuchcommand", "hello room" }, H.Store.roomChat.Select(f => f["myMessagesTxt"]).Order());
            // Every logged line carries the room name, game version "PC-161" and broadcast flag
            // "1".
            Assert.All(H.Store.roomChat, f => Assert.Equal((PhotonNetwork.room.Name, "PC-161", "1"), (f["room"], f["gameVersion"], f["broadcast"])));
        }

        [Fact]
        public void P25_RoundsLastTheConfiguredSeconds()
        {
            Plugin.RoundTimeOverrideSeconds.Value = 7;
            H.Guest();
            H.Match();
            // The override must replace both round-time settings.
            Assert.Equal(7, GameData.s.settings.totalTimePerRound);
            Assert.Equal(7, GameData.s.settings.editorTimePerRound);
            float started = Time.time;
            H.Until(() => Game.s.gameState == GameState.Results);
            // A round must last 7 seconds of game time, within one decimal place.
            Assert.Equal(7f, Time.time - started, 1);

            H.Reset();
            // With the override off, a fresh menu must show the default 450-second rounds.
            Plugin.RoundTimeOverrideEnabled.Value = false;
            H.Menu();
            Assert.Equal(450, GameData.s.settings.totalTimePerRound);
        }

        [Fact]
        public void P26_BeaconSetsFpsAndPingOnlyWhileARoundRuns()
        {
            Plugin.RoundTimeOverrideSeconds.Value = 20;
            TelemetryBeacon.StartIfEnabled();
            H.Guest();
            H.Match(team: null);
            // 5.5 seconds of frames before a side is chosen, so no round runs and fps must stay
            // unset.
            H.Frames(5.5f);
            Assert.Null(PhotonNetwork.player.CustomProperties["fps"]);
            CanvasGame.s.chooseTeam("red");
            H.Frames(9f);
            // Twenty matches the 20 frames per game second that 0.05-second steps give.
            Assert.Equal("20", PhotonNetwork.player.CustomProperties["fps"]);
            Assert.Equal("42", PhotonNetwork.player.CustomProperties["ping"]);
            Assert.Equal(phpLogin.loggedWithIP, PhotonNetwork.player.CustomProperties["login"]);
        }
    }
}
