/*
 * Drives the splash menu through its real UI objects and checks what happens. It covers screen
 * resolution settings, guest login, the lobby tabs, nickname filtering and validation, lobby chat
 * bans, the moderator's ban buttons and room entry bans. Each test either invokes a button's
 * onClick or sets InputField.text so the attached listeners run. It then asserts on UI state,
 * PlayerPrefs, phpLogin, PhotonNetwork or the H.Store contents. Several of these are global
 * statics, such as Screen, PlayerPrefs and SplashUI.s, so every test starts from the constructor's
 * H.Reset call, and the ban tests call H.Reset again with a store callback.
 */
using System.Linq;
using AW3Patches.Patches;
using Martian;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this call runs before each one. The ban
        /// tests still call H.Reset again because their bans must be in the store before login.
        /// </summary>
        public MenuTests() => H.Reset();

        /// <summary>
        /// Reads the caption from the child named Text. Transform.Find returns null when there is
        /// no such child, so this throws on a button built without one.
        /// </summary>
        static string Label(Button b) => b.transform.Find("Text").GetComponent<Text>().text;

        [Fact]
        public void G1_Menu_LoggedOutThenLobbyTabsAndCreateRoom()
        {
            // The stored index is one-based, so 2 selects the second option. The dropdown should
            // therefore read 1 and the width 1600, even though 1920x1080 is requested on the next
            // line.
            PlayerPrefs.SetInt("ScreenResolutionIndexPlusOne", 2);
            PlayerPrefs.SetString("nickname", "x");
            Screen.SetResolution(1920, 1080, true);
            H.Menu();
            SplashUI ui = SplashUI.s;
            Assert.False(ui.panel_Tabs.activeSelf);
            Assert.True(ui.bQuit.gameObject.activeSelf);
            Assert.Equal(16, ui.inputField_NewNickname.GetComponent<InputField>().characterLimit);
            Assert.Equal(new[] { "1280x720", "1600x900", "1920x1080" }, ui.ResolutionD.options.Select(o => o.text));
            Assert.Equal(1, ui.ResolutionD.value);
            Assert.Equal(1600, Screen.width);
            Assert.NotNull(ui.bLobby.GetComponent<PointerEventsController>());
            Assert.False(ui.bFullscreen.gameObject.activeSelf);
            // The button is checked only after H.Frames(1.1f), so it is not expected to reappear
            // in the same call that clears fullScreen.
            Screen.fullScreen = false;
            H.Frames(1.1f);
            Assert.True(ui.bFullscreen.gameObject.activeSelf);
            // Choosing option 0 stores 1 (index plus one) but leaves the width at 1600 while
            // windowed. The new size is applied only when the fullscreen button is pressed, which
            // gives 1280.
            ui.ResolutionD.value = 0;
            Assert.Equal(1, PlayerPrefs.GetInt("ScreenResolutionIndexPlusOne"));
            Assert.Equal(1600, Screen.width);
            ui.bFullscreen.onClick.Invoke();
            Assert.Equal(1280, Screen.width);
            Assert.False(ui.bFullscreen.gameObject.activeSelf);

            // Guest login must produce a nickname of "Noob" followed by digits, show the tab panel
            // with the room list, and hide Quit.
            ui.bPlayAsGuest.onClick.Invoke();
            H.Until(() => phpLogin.logged);
            Assert.Matches("^Noob [0-9]+$", phpLogin.formNickname);
            Assert.True(ui.panel_Tabs.activeSelf && ui.panel_RoomListing.activeSelf);
            Assert.False(ui.bQuit.gameObject.activeSelf);

            // Find swaps the room list for the create-room panel and restyles the tabs. The active
            // tab gets white text and the btnActive sprite, and the other tab gets grey 0.6 text.
            ui.bFind.onClick.Invoke();
            Assert.True(ui.panel_createRoom.activeSelf);
            Assert.False(ui.panel_RoomListing.activeSelf);
            Assert.Equal(new Color(1, 1, 1), ui.bFind.GetComponentInChildren<Text>().color);
            Assert.Equal(new Color(0.6f, 0.6f, 0.6f), ui.bLobby.GetComponentInChildren<Text>().color);
            Assert.Equal("btnActive", ui.bFind.GetComponent<Image>().sprite.name);
            ui.bMultiplayer.onClick.Invoke();
            Assert.True(ui.canvasSingleplayer.activeSelf);
            Assert.False(ui.bMultiplayer.gameObject.activeSelf);

            // The first button in the create-room panel creates a room. Reaching the garage with a
            // player count of 1 shows that only the local player is in it.
            ui.panel_createRoom.GetComponentInChildren<Button>().onClick.Invoke();
            H.Until(() => GarageUI.s != null);
            Assert.Equal(1, PhotonNetwork.room.PlayerCount);
        }

        [Fact]
        public void G1_Menu_NicknameEditingAndPlayerInfo()
        {
            // XP is shown with a thousands separator, and the slider value is compared to three
            // decimal places.
            H.Login("pilot");
            SplashUI ui = SplashUI.s;
            Assert.Equal("Level: 1", ui.tLevel.text);
            Assert.Equal("Rank: 42", ui.tRank.text);
            Assert.Equal("XP: 1,200", ui.tXP.text);
            Assert.Equal("Need: 300", ui.tNeed.text);
            Assert.Equal(0.7f, ui.slider_XP.value, 3);

            ui.bEditNickname.onClick.Invoke();
            InputField field = ui.inputField_NewNickname.GetComponent<InputField>();
            Assert.True(field.gameObject.activeSelf);
            // Setting text fires onValueChanged. For "shitty", the filtered name "-ty-" goes to
            // phpLogin, the label and PlayerPrefs at once, while the field itself keeps only "ty".
            field.text = "shitty";
            Assert.Equal("-ty-", phpLogin.formNickname);
            Assert.Equal("-ty-", ui.tNickname.text);
            Assert.Equal("ty", field.text);
            Assert.Equal("-ty-", PlayerPrefs.GetString("nickname"));
            // A name that filters down to nothing clears the field but keeps the last accepted
            // nickname on the label.
            field.text = "Shit";
            Assert.Equal("", field.text);
            Assert.Equal("-ty-", ui.tNickname.text);
            field.text = "Ace Pilot";
            Assert.Equal("Ace Pilot", phpLogin.formNickname);
            // onEndEdit is what hides the field. The stored record is then checked through H.Until
            // rather than right after the call.
            field.onEndEdit.Invoke(field.text);
            Assert.False(field.gameObject.activeSelf);
            H.Until(() => H.Store.Find("pilot").nickname == "Ace Pilot");
        }

        [Fact]
        public void P16_TypedNicknameIsColouredWhileInvalidThenFixedAndPostedOnce()
        {
            H.Login("pilot");
            InputField field = SplashUI.s.inputField_NewNickname.GetComponent<InputField>();
            Color original = field.targetGraphic.color;
            // "..:x" is invalid while typing, so the field's target graphic takes
            // InvalidFieldColor. On end of edit a valid name is derived, shown in the label and
            // field, and the original colour is restored.
            field.text = "..:x";
            Assert.Equal(NicknameValidation.InvalidFieldColor, field.targetGraphic.color);
            field.onEndEdit.Invoke(field.text);
            string fixedName = phpLogin.formNickname;
            Assert.True(NicknameValidation.IsValid(fixedName));
            Assert.Equal(fixedName, SplashUI.s.tNickname.text);
            Assert.Equal(fixedName, field.text);
            Assert.Equal(original, field.targetGraphic.color);
            // A second onEndEdit with the name unchanged must not post again, so exactly one
            // playerUpdate.php request may appear in H.Received.
            field.onEndEdit.Invoke(field.text);
            H.Until(() => H.Store.Find("pilot").nickname == fixedName);
            H.Frames(1);
            Assert.Single(H.Received, r => r.endpoint == "playerUpdate.php");
        }

        [Fact]
        public void P12_LobbyChatBanLocksTheFieldAndBlocksSendingUntilItEnds()
        {
            // until is the expiry string that the locked field must quote. The store is seeded
            // before login so the ban is already in force when the chat starts.
            string until = H.Ban(2);
            H.Reset(store => store.bans["pilot"] = new() { ["banChatLobby"] = new GameServer.Ban { expires = until } });
            H.Login("pilot");
            H.Frames(0.1f);
            InputField field = SuperChat.s.inputField;
            Assert.False(field.interactable);
            Assert.Equal("Chat Ban until " + until, field.text);
            // Sending while banned must add nothing, which the later Count == 1 check confirms.
            SuperChat.s.SendChat();
            // Both the client's PlayerBanState and the store get the new expiry, so the field
            // unlocks and clears, and the next message is accepted.
            PlayerBanState.ChatLobby.Expires = H.Store.bans["pilot"]["banChatLobby"].expires = H.Ban(-1);
            H.Frames(0.1f);
            Assert.True(field.interactable);
            Assert.Equal("", field.text);
            field.text = "hello lobby";
            SuperChat.s.SendChat();
            H.Until(() => H.Store.lobbyChat.Count == 1);
            Assert.Equal("hello lobby", H.Store.lobbyChat[0]["msg"]);
        }

        [Fact]
        public void P15_ModeratorBanButtonPostsLobbyChatBanQuotingTheMessage()
        {
            // Seeding one message from pilot and one from the moderator gives exactly two MsgBtn
            // entries to wait for.
            H.Reset(store =>
            {
                store.lobbyChat.Add(new() { ["login"] = "pilot", ["nickname"] = "Pilot", ["msg"] = "rude words" });
                store.lobbyChat.Add(new() { ["login"] = "moderator", ["nickname"] = "Moderator", ["msg"] = "behave" });
            });
            H.Login("moderator");
            // isMod and the message buttons arrive separately, so the test waits for both.
            H.Until(() => SuperChat.s.isMod && SuperChat.s.msgBtnsParentTF.GetComponentsInChildren<MsgBtn>().Length == 2);
            H.Frames(0.1f);
            MsgBtn[] msgs = SuperChat.s.msgBtnsParentTF.GetComponentsInChildren<MsgBtn>();
            Assert.Equal("Pilot: rude words", msgs[0].label.text);
            // The ban reason quotes the message text, and the ban records the moderator's login as
            // the issuer.
            msgs[0].banBtn.onClick.Invoke();
            H.Until(() => H.Store.bans.ContainsKey("pilot"));
            GameServer.Ban ban = H.Store.bans["pilot"]["banChatLobby"];
            Assert.Equal("For saying 'rude words'", ban.reason);
            Assert.Equal("moderator", ban.login);

            // Pressing ban on the moderator's own message must destroy that entry and add exactly
            // one report. A destroyed Unity object compares equal to null.
            msgs[1].banBtn.onClick.Invoke();
            H.Frames(0.1f);
            Assert.True(msgs[1] == null);
            Assert.Single(H.Store.reports);
        }

        [Fact]
        public void G1_RoomsListedWhileTheirPanelIsHiddenAreLabelledAndJoin()
        {
            // Early is added before login and Late while the room list is hidden behind the create
            // panel. Both must still be listed, with the host counted, when the lobby tab returns;
            // the caption uses two spaces before the count.
            PhotonCloud.AddRoom("Early", "160", 10, "Host");
            H.Guest();
            SplashUI ui = SplashUI.s;
            ui.bFind.onClick.Invoke();
            PhotonCloud.AddRoom("Late", "160", 2, "Other host");
            H.Frames(0.1f);
            ui.bLobby.onClick.Invoke();
            H.Frames(0.1f);
            Button[] rooms = ui.roomBtnsParentTF.GetComponentsInChildren<Button>();
            Assert.Equal(new[] { "Early  1/10", "Late  1/2" }, rooms.Select(Label));
            rooms[1].onClick.Invoke();
            H.Until(() => GarageUI.s != null);
            Assert.Equal("Late", PhotonNetwork.room.Name);
        }

        [Fact]
        public void P24_RoomEntryBanBlocksJoinAndCreateAndLabelsTheButtons()
        {
            string until = H.Ban(1);
            H.Reset(store => store.bans["pilot"] = new() { ["banRoomEntry"] = new GameServer.Ban { expires = until } });
            H.Login("pilot");
            PhotonCloud.AddRoom("Open room", "160", 10, "Host");
            // The test waits for the listed room before checking, so the ban caption is tested on
            // a real room button.
            H.Until(() => SplashUI.s.roomBtnsParentTF.childCount == 1);
            H.Frames(0.1f);
            // Every button must be non-interactive and captioned with the ban expiry.
            void AssertBanned(Button[] buttons) => Assert.All(buttons, b =>
            {
                Assert.False(b.interactable);
                Assert.Equal("Room Entry Ban until " + until, Label(b));
            });
            AssertBanned(SplashUI.s.roomBtnsParentTF.GetComponentsInChildren<Button>());
            SplashUI.s.bFind.onClick.Invoke();
            AssertBanned(SplashUI.s.panel_createRoom.GetComponentsInChildren<Button>());
            // Calling MainMenu directly bypasses the disabled buttons, so MainMenu itself must
            // refuse both to join and to create.
            MainMenu.s.joinRoom("Open room", "Arena", 0, false);
            MainMenu.s.createRoom(0);
            H.Frames(0.5f);
            Assert.False(PhotonNetwork.inRoom);

            // Only the client ban state is changed here, and the store still holds the ban.
            // Switching back to the lobby tab must re-enable the room button so the join succeeds.
            PlayerBanState.RoomEntry.Expires = H.Ban(-1);
            SplashUI.s.bLobby.onClick.Invoke();
            H.Frames(0.1f);
            SplashUI.s.roomBtnsParentTF.GetComponentInChildren<Button>().onClick.Invoke();
            H.Until(() => GarageUI.s != null);
            Assert.Equal("Open room", PhotonNetwork.room.Name);
        }
    }
}
