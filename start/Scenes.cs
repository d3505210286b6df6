/*
 * Builds the Menu and Arena scenes in code. Register maps each scene name to a builder method, and
 * each builder creates the GameObjects, adds their components, fills their fields and wires the
 * button listeners. Small helpers create a named object under a parent, optionally with
 * components, a Text child for buttons and an Image as the target graphic. Both builders call
 * Common first, so the Game object and its GameData exist before anything else is created.
 * Templates are kept under inactive "Prefabs" roots. Private fields of Flag and
 * GameStateExclusiveObj are set through reflection, so those field names must keep matching.
 */
using System;
using Martian;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Start
{
    /// <summary>
    /// The engine's part of loading a scene: the GameObjects and components that the scene files
    /// would hold, with their serialized fields and persistent listeners. Art is blank.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// These names are the keys passed to SceneManager.RegisterScene, so loading a scene by one
        /// of them runs the matching builder.
        /// </summary>
        public const string Menu = "Menu";
        public const string Arena = "Arena";

        public static void Register()
        {
            SceneManager.RegisterScene(Menu, BuildMenu);
            SceneManager.RegisterScene(Arena, BuildArena);
        }

        /// <summary>
        /// Components are added in the order given. SetParent with worldPositionStays set to false
        /// keeps the local position and rotation at their defaults under the parent. A null parent
        /// leaves the object at the scene root.
        /// </summary>
        static GameObject Obj(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, components);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Adds one component and returns it. For example, Add&lt;Slider&gt;("XPSlider", info)
        /// creates a child "XPSlider" of info and gives back its Slider.
        /// </summary>
        static T Add<T>(string name, Transform parent) where T : Component => Obj(name, parent, typeof(T)).GetComponent<T>();

        static Text Txt(string name, Transform parent, string text = "")
        {
            Text t = Add<Text>(name, parent);
            t.text = text;
            return t;
        }

        /// <summary>A button with an Image and a child "Text".</summary>
        static Button Btn(string name, Transform parent, string label = null)
        {
            Button b = Add<Button>(name, parent);
            b.targetGraphic = b.gameObject.AddComponent<Image>();
            Txt("Text", b.transform, label ?? name);
            return b;
        }

        static InputField Field(string name, Transform parent)
        {
            InputField f = Add<InputField>(name, parent);
            f.targetGraphic = f.gameObject.AddComponent<Image>();
            return f;
        }

        /// <summary>
        /// Returns the object it was given, so a call can be wrapped around Obj inside an
        /// assignment. Children of an object deactivated this way are inactive in the hierarchy.
        /// </summary>
        static GameObject Inactive(GameObject go)
        {
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// playLevel separates the arena (true) from the menu (false). The arena mode is always
        /// CaptureTheFlag, and both inform texts are children of the Game object.
        /// </summary>
        static void Common(bool playLevel)
        {
            // GameData first: its Awake loads the settings the others read.
            GameObject game = Obj("Game", null, typeof(GameData), typeof(Game), typeof(Framerate), typeof(NetworkStatus));
            Game g = game.GetComponent<Game>();
            g.isPlayLevel = playLevel;
            g.levelArenaMode = ArenaMode.CaptureTheFlag;
            g.informText = Txt("InformText", game.transform);
            g.informBottomText = Txt("InformBottomText", game.transform);
        }

        public static void BuildMenu()
        {
            Common(false);
            // phpLogin's Start reads GameData.s.settings, which Common has already created on the
            // line above.
            new GameObject("Login", typeof(phpLogin));
            Obj("EventSystem", null, typeof(EventSystem));
            // Template objects such as RoomBtn are parented here so that they stay hidden.
            Transform prefabs = Inactive(new GameObject("Prefabs")).transform;

            GameObject canvas = new GameObject("Canvas");
            Transform c = canvas.transform;
            SplashUI ui = canvas.AddComponent<SplashUI>();
            MainMenu menu = canvas.AddComponent<MainMenu>();
            ui.canvasSingleplayer = Inactive(Obj("CanvasSingleplayer", c));
            ui.panel_PlayerInfo = Obj("PlayerInfo", c);
            Transform info = ui.panel_PlayerInfo.transform;
            ui.tNickname = Txt("Nickname", info);
            ui.tLevel = Txt("Level", info);
            ui.tXP = Txt("XP", info);
            ui.tNeed = Txt("Need", info);
            ui.tRank = Txt("Rank", info);
            ui.slider_XP = Add<Slider>("XPSlider", info);
            ui.countryFlagDisplay = Obj("CountryFlag", info);
            ui.bEditNickname = Btn("EditNickname", info, "Edit");
            InputField nickname = Field("NewNickname", info);
            // The field is stored as a GameObject so the edit button can show it. Its child "Text"
            // is the text SplashUI reads.
            ui.inputField_NewNickname = nickname.gameObject;
            ui.newNicknameField = Txt("Text", nickname.transform);
            // Both listeners drop the text argument, and SplashUI is left to read the field
            // itself.
            nickname.onValueChanged.AddListener(text => ui.newNicknameFieldOnChange());
            nickname.onEndEdit.AddListener(text => ui.submitNickname());
            ui.bEditNickname.onClick.AddListener(() =>
            {
                ui.inputField_NewNickname.SetActive(true);
                // The edit button and the input field swap places: clicking shows the field and
                // hides the button.
                ui.bEditNickname.gameObject.SetActive(false);
            });

            ui.panel_Tabs = Obj("Tabs", c);
            Transform tabs = ui.panel_Tabs.transform;
            ui.bLobby = Btn("Lobby", tabs);
            // The button is named Find, but its label reads "Create Room".
            ui.bFind = Btn("Find", tabs, "Create Room");
            ui.bLeaders = Btn("Leaders", tabs);
            ui.bNews = Btn("News", tabs);
            ui.bSingleplayer = Btn("Singleplayer", tabs);
            ui.bMultiplayer = Btn("Multiplayer", tabs);
            // tabTextColor is the Lobby tab's "Text" child, and it starts grey at 0.6 in each
            // channel.
            ui.tabTextColor = ui.bLobby.GetComponentInChildren<Text>();
            ui.tabTextColor.color = new Color(0.6f, 0.6f, 0.6f);
            // These sprites carry only a name and no texture, in keeping with the blank art.
            ui.btnActiveSprite = new Sprite { name = "btnActive" };
            ui.btnOffSprite = new Sprite { name = "btnOff" };

            ui.panel_RoomListing = Obj("RoomListing", c);
            ui.roomBtnsParentTF = Obj("Rooms", ui.panel_RoomListing.transform).transform;
            ui.playersRoomsTxt = Txt("PlayersRooms", ui.panel_RoomListing.transform);
            ui.roomBtnPrefab = Btn("RoomBtn", prefabs).gameObject;
            ui.panel_leaders = Obj("Leaders", c);
            // The leader buttons go directly under the panel, without a separate container.
            ui.leaderBtnsParentTF = ui.panel_leaders.transform;
            ui.panel_news = Obj("News", c);
            ui.newsText = Txt("NewsText", ui.panel_news.transform);
            ui.panel_createRoom = Obj("CreateRoom", c);
            for (int i = 0; i < MainMenu.mapSceneNames.Length; i++)
            {
                // A copy is needed because a for loop has one variable shared by every lambda.
                // Without the copy, every button would call createRoom with mapSceneNames.Length.
                // With it, "Map0" calls createRoom(0), "Map1" calls createRoom(1), and so on.
                int mapIndex = i;
                Btn("Map" + i, ui.panel_createRoom.transform, MainMenu.mapSceneNames[i]).onClick.AddListener(() => ui.createRoom(mapIndex));
            }

            ui.bFullscreen = Btn("Fullscreen", c);
            ui.bBack = Btn("Logout", c);
            ui.bQuit = Btn("Quit", c);
            ui.tLobbyNicknames = Txt("LobbyNicknames", c);
            ui.tVersion = Txt("Version", c);
            ui.dbText = Txt("DbText", c);
            ui.ResolutionD = Add<Dropdown>("Resolution", c);

            LoginPanel login = canvas.AddComponent<LoginPanel>();
            login.panel = Obj("LoginPanel", c);
            login.txtInfo = Txt("Info", login.panel.transform);
            ui.bPlayAsGuest = Btn("PlayAsGuest", login.panel.transform, "Play as Guest");
            // phpLogin.s is read when the button is clicked, not when it is built. It is set by
            // the Login object's Awake.
            ui.bPlayAsGuest.onClick.AddListener(() => phpLogin.s.playAsGuest());

            // The garage starts hidden. Its buttons use MainMenu.s and GarageUI.s, which are also
            // resolved at click time.
            menu.garagePanel = Inactive(Obj("Garage", c, typeof(GarageUI)));
            Btn("Play", menu.garagePanel.transform).onClick.AddListener(() => MainMenu.s.loadChosenMap());
            Btn("Back", menu.garagePanel.transform).onClick.AddListener(() => GarageUI.s.exitToLobby());

            // The lobby chat sits at the scene root, outside the canvas.
            SuperChat chat = Add<SuperChat>("LobbyChat", null);
            chat.inputField = Field("Input", chat.transform);
            chat.msgBtnsParentTF = Obj("Messages", chat.transform).transform;
            // The message template lives under the chat's own inactive "Prefabs" child. Its label
            // and ban button are then filled in on that template.
            chat.msgBtnPrefab = Add<MsgBtn>("MsgBtn", Inactive(Obj("Prefabs", chat.transform)).transform);
            chat.msgBtnPrefab.label = Txt("Text", chat.msgBtnPrefab.transform);
            chat.msgBtnPrefab.banBtn = Btn("Ban", chat.msgBtnPrefab.transform);
        }

        public static void BuildArena()
        {
            Common(true);
            Transform prefabs = Inactive(new GameObject("Prefabs")).transform;

            // The MainCamera tag lets Camera.main find this camera. The object initializer applies
            // the tag after the three components have been added.
            GameObject cam = new GameObject("Main Camera", typeof(Camera), typeof(LuxWater.LuxWater_ProjectorRenderer), typeof(CarCam)) { tag = "MainCamera" };
            // Both flag-carry objects start hidden as children of the camera.
            Inactive(Obj("carryFlag-red", cam.transform));
            Inactive(Obj("carryFlag-blue", cam.transform));

            Optimizer optimizer = Add<Optimizer>("Optimizer", null);
            // The terrain is stored in optimizer.t. Advanced water starts active and simple water
            // inactive.
            optimizer.t = Add<Terrain>("Terrain", null);
            optimizer.advancedWater = Obj("AdvancedWater", null);
            optimizer.simpleWater = Inactive(Obj("SimpleWater", null));
            Add<ReflectionProbe>("ReflectionProbe", null);

            // The PhotonView is added before GameManager on the same object.
            GameManager manager = Obj("GameManager", null, typeof(PhotonView), typeof(GameManager)).GetComponent<GameManager>();
            manager.cam = cam.GetComponent<Camera>();

            // Red's base is at x = -100 and blue's at x = 100. The spawns set further down sit 10
            // units closer to the centre, at -90 and 90.
            foreach (TeamName team in new[] { TeamName.Red, TeamName.Blue })
            {
                GameObject flagBase = Obj(team + "Base", null);
                flagBase.transform.position = new Vector3(team == TeamName.Red ? -100 : 100, 0, 0);
                // The flag sits at its base's origin. Its Trail child is created before the Flag
                // component is added, and its Icon after.
                GameObject flagObj = Obj(team + "Flag", flagBase.transform, typeof(BoxCollider), typeof(MeshRenderer));
                Obj("Trail", flagObj.transform);
                Flag flag = flagObj.AddComponent<Flag>();
                flag.teamName = team;
                flag.icon = Obj("Icon", flagObj.transform);
                // clothRenderer is a private instance field. If it were renamed, GetField would
                // return null and SetValue would throw a NullReferenceException.
                typeof(Flag).GetField("clothRenderer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(flag, flagObj.GetComponent<MeshRenderer>());
            }

            GameObject canvas = new GameObject("CanvasGame");
            Transform c = canvas.transform;
            CanvasGame hud = canvas.AddComponent<CanvasGame>();
            hud.chooseTeamPanel = Inactive(Obj("ChooseTeam", c));
            // The team is passed to chooseTeam as the lowercase strings "red" and "blue".
            Btn("Red", hud.chooseTeamPanel.transform).onClick.AddListener(() => CanvasGame.s.chooseTeam("red"));
            Btn("Blue", hud.chooseTeamPanel.transform).onClick.AddListener(() => CanvasGame.s.chooseTeam("blue"));
            hud.redSpawn = Obj("RedSpawn", null).transform;
            hud.redSpawn.position = new Vector3(-90, 0, 0);
            hud.blueSpawn = Obj("BlueSpawn", null).transform;
            hud.blueSpawn.position = new Vector3(90, 0, 0);
            // The player template is a child of the inactive Prefabs root and carries its
            // networking and player components.
            hud.playerPrefab = Obj("Player", prefabs, typeof(PhotonView), typeof(mgNetPlayer), typeof(Player), typeof(PlayerEntity), typeof(HackOff), typeof(BoxCollider));

            // BattleHud is included only in the Battle and Started game states.
            SetList(Obj("BattleHud", c, typeof(GameStateExclusiveObj)).GetComponent<GameStateExclusiveObj>(), "includeStates", GameState.Battle, GameState.Started);
            var offline = Obj("OfflineNotice", c, typeof(GameStateExclusiveObj)).GetComponent<GameStateExclusiveObj>();
            SetList(offline, "includeNetStatus", NetStatus.Disconnected);
            // OfflineNotice is included only when the network is disconnected, and it is excluded
            // in every connected status.
            SetList(offline, "excludeNetStatus", NetStatus.Connected, NetStatus.InLobby, NetStatus.InRoom);
            // Enum.GetValues<GameState>() puts every defined GameState into the exclusion list.
            SetList(offline, "excludeStates", Enum.GetValues<GameState>());

            mgChat chat = Add<mgChat>("Chat", c);
            chat.inputField = Field("Input", chat.transform);
            chat.messagesText = Txt("Messages", chat.transform);

            // This single PlayerBtn template serves as the report panel's confirm-button prefab.
            Button rowButton = Btn("PlayerBtn", prefabs);
            // The report panel starts inactive. The pause menu's Report button opens it through
            // the report variable captured here.
            ReportPanel report = Inactive(Obj("ReportPanel", c, typeof(ReportPanel))).GetComponent<ReportPanel>();
            report.selectPlayerPanel = Obj("SelectPlayer", report.transform);
            report.playerBtnsContainer = report.selectPlayerPanel.transform;
            report.confirmPanel = Inactive(Obj("Confirm", report.transform));
            report.btnsContainer = report.confirmPanel.transform;
            report.confirmPlayerBtnPrefab = rowButton;

            ResultsScreen results = Add<ResultsScreen>("Results", c);
            results.mainPanel = Inactive(Obj("Panel", results.transform));
            results.playerResultsParentTF = Obj("Rows", results.mainPanel.transform).transform;
            // Each results row is a Text template under the arena's Prefabs root.
            results.rowPrefab = Txt("Row", prefabs);

            GraphicsPanel graphics = Add<GraphicsPanel>("GraphicsPanel", c);
            graphics.panel = Inactive(Obj("Panel", graphics.transform));
            graphics.toggleBtnsContainer = Obj("Toggles", graphics.panel.transform).transform;
            foreach (string option in new[] { "Shadows", "Trees", "Details", "Reflections", "HD Water", "Ripples" })
                Txt("Val", Btn(option, graphics.toggleBtnsContainer).transform, "ON");
            graphics.btnContinue = Btn("Continue", graphics.panel.transform);
            // Closing the graphics panel hides it, and the pause menu's Graphics button shows it
            // again.
            graphics.OnClose.AddListener(() => graphics.panel.SetActive(false));

            Transform pause = Obj("PauseMenu", c, typeof(PauseMenuPanel)).transform;
            Btn("Graphics", pause).onClick.AddListener(() => graphics.panel.SetActive(true));
            Btn("Leave", pause).onClick.AddListener(() => GameManager.s.LeaveRoom(false));
            Btn("Report", pause).onClick.AddListener(() => report.open());
        }

        /// <summary>
        /// Appends to a private List&lt;T&gt; field found by name, so the list must already be
        /// created when the component is. A wrong name makes GetField return null and throw, and a
        /// mismatched element type fails the cast. For example, SetList(offline,
        /// "excludeNetStatus", Connected, InLobby, InRoom) adds three values.
        /// </summary>
        static void SetList<T>(GameStateExclusiveObj obj, string field, params T[] values) =>
            ((System.Collections.Generic.List<T>)typeof(GameStateExclusiveObj)
                .GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(obj)).AddRange(values);
    }
}
