/*
 * Runs the splash and lobby menu: it wires the tab, login, quit and fullscreen buttons, fills the
 * resolution dropdown, and shows the player's nickname, level, rank and XP. Start sets up the
 * listeners and then calls either init, for a logged-out view with empty panels, or showLobby,
 * depending on phpLogin.logged. setTab highlights one tab button and passes the tab name to
 * MainMenu, which switches the content. Nickname edits are cleaned, saved to PlayerPrefs and shown
 * right away. slowUpdate runs once a second and brings the fullscreen button back whenever the
 * game is windowed.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Extensions;
using Martian;
using UnityEngine.EventSystems;

namespace Martian
{
	public class SplashUI : MonoBehaviour
	{
		public GameObject canvasSingleplayer;
		public GameObject panel_PlayerInfo;
		public GameObject panel_Tabs;
		public GameObject countryFlagDisplay;
		public GameObject inputField_NewNickname;
		public Button bEditNickname;
		public Slider slider_XP;
		public GameObject panel_RoomListing;
		public GameObject panel_leaders;
		public GameObject panel_news;
		public GameObject panel_createRoom;
		public GameObject roomBtnPrefab;
		public Transform roomBtnsParentTF;
		public GameObject leaderBtnPrefab;
		public Transform leaderBtnsParentTF;
		public Sprite btnActiveSprite;
		public Sprite btnOffSprite;

		public Button bLobby;
		public Button bFind;
		public Button bLeaders;
		public Button bNews;
		public Button bSingleplayer;
		public Button bMultiplayer;
		public Button bFullscreen;
		public Button bBack;
		public Button bQuit;
		public Button bRegisterIDNET;
		public Button bLoginIDNET;
		public Button bPlayAsGuest;
		public GameObject imgInstructions;
		public GameObject loadingObj;
		public Text tProg;

		public Text tNickname;
		public Text tLevel;
		public Text tXP;
		public Text tNeed;
		public Text tRank;
		public Text tLobbyNicknames;
		public Text tabTextColor;
		public Text newNicknameField;

		public Text tVersion;

		public Text playersRoomsTxt;

		public Text newsText;

		/// <summary>
		/// Original tab text colour, used by setTab to reset every tab label before it whitens the
		/// chosen one.
		/// </summary>
		Color origTxtColor;

		public Text dbText;

		public Dropdown ResolutionD;

		Game g;

		public static SplashUI s;

		string ResToString(Resolution res)
		{
			return res.width + "x" + res.height;
		}

		void Awake()
		{
			s = this;
		}

		void Start()
		{
			g = Game.s;
			origTxtColor = tabTextColor.color;
			tVersion.text = "v" + Game.displayVersion;

			bBack.onClick.AddListener(() => {
				phpLogin.logout();
			});

			if (bQuit)
				bQuit.onClick.AddListener(() => {
					Application.Quit();
				});

			bLobby.onClick.AddListener(() => {
				setTab("Lobby");
			});

			bFind.onClick.AddListener(() => {
				setTab("Find");
			});

			bLeaders.onClick.AddListener(() => {
				setTab("Leaders");
			});

			if (bNews)
				bNews.onClick.AddListener(() => {
					setTab("News");
				});

			if (bMultiplayer)
			{
				bMultiplayer.onClick.AddListener(() => {
					setTab("Singleplayer");
				});

				bSingleplayer.onClick.AddListener(() => {
					setTab("Multiplayer");
				});
			}

			// The button is always wired but only shown while windowed and enabled. After leaving
			// fullscreen, slowUpdate shows it again within a second.
			bFullscreen.onClick.AddListener(() => {
				g.applyPlayerPreferredScreenResolutionToFullScreen();
				bFullscreen.gameObject.SetActive(false);
			});

			if (!Game.s.fullscreenBtnEnabled || Screen.fullScreen)
				bFullscreen.gameObject.SetActive(false);

			if (g == null)
				return;

			// Setting value on each pass leaves the last resolution selected, and no listener
			// fires yet because it is added after this loop.
			for (int i = 0; i < g.screenResolutions.Length; i++)
			{
				ResolutionD.options.Add(new Dropdown.OptionData(ResToString(g.screenResolutions[i])));
				ResolutionD.value = i;
			}

			ResolutionD.onValueChanged.AddListener((int id) =>
			{
				updateResolutionPref();
			});

			// The preference is stored plus one, so 0 means none has been saved; index 2 is stored
			// as 3. Setting value here can fire the listener just added, which saves the
			// preference again.
			if (g.playerPreferredScreenResolutionIndexPlusOne > 0)
			{
				ResolutionD.value = g.playerPreferredScreenResolutionIndexPlusOne - 1;
			} else
			{
				Debug.LogError("OOPS! playerPreferredScreenResolutionIndexPlusOne is ZERO!");
			}

			// The true argument includes inactive buttons, so hidden panels get the pointer
			// handler as well.
			foreach (Button btn in gameObject.GetComponentsInChildren<Button>(true))
			{
				btn.gameObject.AddComponent<PointerEventsController>();
			}

			inputField_NewNickname.GetComponent<InputField>().characterLimit = GameData.s.settings.nicknameMaxChars;

			if (phpLogin.logged == false)
			{
				init();
			} else
				showLobby();

			// Starts at once and repeats every second for as long as this object is active.
			InvokeRepeating("slowUpdate", 0, 1f);

			updateUI();
		}

		void updateResolutionPref()
		{
			// The dropdown index is clamped to the resolution list; with 5 resolutions, 7 becomes
			// 4 and is stored as 5.
			int id = Mathf.Clamp(ResolutionD.value, 0, g.screenResolutions.Length - 1);

			g.setPlayerPreferredScreenResolutionIndex(id + 1);

			// In windowed mode the choice is only saved; it is applied the next time the game goes
			// fullscreen.
			if (Screen.fullScreen)
				g.applyPlayerPreferredScreenResolutionToFullScreen();
		}

		public void showdbTxt(string txt)
		{
			if (dbText)
				dbText.text += "\n" + txt;

			print(txt);
		}

		void slowUpdate()
		{
			if (Game.s.fullscreenBtnEnabled && Screen.fullScreen == false)
				bFullscreen.gameObject.SetActive(true);
		}

		public void userPressedEsc()
		{
			Cursor.lockState = CursorLockMode.None;
			Game.s.setCursor(true);
		}

		public void init()
		{
			panel_PlayerInfo.SetActive(false);
			panel_Tabs.SetActive(false);
			panel_RoomListing.SetActive(false);
			panel_leaders.SetActive(false);
			panel_news.SetActive(false);
			panel_createRoom.SetActive(false);
			tNickname.text = "";
			tLevel.text = "";
			tRank.text = "";
			tXP.text = "";
			inputField_NewNickname.SetActive(false);
			bEditNickname.gameObject.SetActive(true);
			inputField_NewNickname.GetComponent<InputField>().text = "";

			if (!phpLogin.logged)
			{
				tLobbyNicknames.text = "";
				if (bQuit)
					bQuit.gameObject.SetActive(true);
			}
		}

		public void restoreCursor()
		{
			Game.s.setCursor(true);
		}

		string assignNickname = "";
		/// <summary>
		/// Runs on every edit: the text is cleaned, and if nothing is left, the field is emptied
		/// and the label goes back to the current nickname without saving.
		/// </summary>
		public void newNicknameFieldOnChange()
		{
			assignNickname = inputField_NewNickname.GetComponent<InputField>().text;
			assignNickname = Badwords.CleanNickname(assignNickname);

			if (assignNickname.Length == 0)
			{
				inputField_NewNickname.GetComponent<InputField>().text = "";
				tNickname.text = phpLogin.formNickname;

				return;
			}

			string n = assignNickname.Trim();

			// Names shorter than three characters after trimming are wrapped in dashes, so "ab"
			// becomes "-ab-"; the untrimmed text is what gets wrapped.
			if (n.Length < 3)
				n = "-" + assignNickname + "-";

			phpLogin.formNickname = n;
			PlayerPrefs.SetString("nickname", n);

			// The cleaned text is written back so the field shows what was kept, while the label
			// shows the saved, possibly wrapped, name.
			inputField_NewNickname.GetComponent<InputField>().text = assignNickname;
			tNickname.text = n;
		}

		public void submitNickname()
		{
			inputField_NewNickname.SetActive(false);
			bEditNickname.gameObject.SetActive(true);
		}

		public void showLobby()
		{
			if (phpLogin.logged)
			{
				panel_PlayerInfo.SetActive(true);
				panel_Tabs.SetActive(true);
				if (countryFlagDisplay)
					countryFlagDisplay.SetActive(true);

				// A nickname of zero or one character is replaced by "Noob" and a number from 1 to
				// 9998, because the integer Random.Range excludes its maximum.
				if (phpLogin.formNickname.Length <= 1)
					phpLogin.formNickname = "Noob " + UnityEngine.Random.Range(1, 9999);
			} else
			{
				panel_PlayerInfo.SetActive(false);
				panel_Tabs.SetActive(false);
				panel_RoomListing.SetActive(false);
				panel_leaders.SetActive(false);
				panel_news.SetActive(false);
				countryFlagDisplay.SetActive(false);
			}

			(FindObjectOfType(typeof(EventSystem)) as EventSystem).SetSelectedGameObject(bLobby.gameObject);

			setTab("Lobby");
		}

		public void openURL(string url)
		{
			Application.OpenURL(url);
		}

		void setTab(string tabName)
		{
			// Every tab starts with the off sprite, and only the chosen button gets the active
			// sprite below.
			if (btnOffSprite)
			{
				bLobby.GetComponent<Image>().sprite = btnOffSprite;
				bFind.GetComponent<Image>().sprite = btnOffSprite;
				bLeaders.GetComponent<Image>().sprite = btnOffSprite;
				if (bNews)
					bNews.GetComponent<Image>().sprite = btnOffSprite;
			}


            MainMenu.s.setTab(tabName);

            // Lobby, PlayAsGuest and any name not listed keep the Lobby button highlighted.
            Button btn = bLobby;

			switch (tabName)
			{

			case "Find": btn = bFind; break;
			case "Leaders": btn = bLeaders; break;
			case "News": btn = bNews; break;
			case "Singleplayer":
				btn = bSingleplayer;
				bSingleplayer.gameObject.SetActive(true);
				bMultiplayer.gameObject.SetActive(false);
				canvasSingleplayer.SetActive(true);
				break;
			case "Multiplayer":
				btn = bMultiplayer;
				bSingleplayer.gameObject.SetActive(false);
				bMultiplayer.gameObject.SetActive(true);
				canvasSingleplayer.SetActive(false);
				break;
			case "PlayAsGuest":
				phpLogin.s.playAsGuest();
				break;
			}

			if (btnActiveSprite)
				btn.GetComponent<Image>().sprite = btnActiveSprite;

			// All tab labels go back to the original colour, so only the chosen button's "Text"
			// child ends up white.
			Text[] texts = panel_Tabs.transform.GetComponentsInChildren<Text>();
			foreach (Text txt in texts)
				txt.color = origTxtColor;

			btn.transform.Find("Text").GetComponent<Text>().color = new Color(1, 1, 1);

			MainMenu.s.updateGUI();
		}

		public void createRoom(int mapIndex)
		{
			MainMenu.s.createRoom(mapIndex);
		}

    
    
		public void updateUI()
		{
			// When a quit button exists and the player is logged out, this returns early and the
			// player info is not filled in.
			if (bQuit)
			{
				if (!phpLogin.logged)
				{
					bQuit.gameObject.SetActive(true);
					return;
				}
				else
					bQuit.gameObject.SetActive(false);
			}
			panel_PlayerInfo.SetActive(true);
			tNickname.text = phpLogin.formNickname;

			// The "#,#" format gives an empty string for 0, so level 0 is set to "0" explicitly.
			string levelStr = phpLogin.curLevel.ToString("#,#");
			if (phpLogin.curLevel == 0)
			{
				levelStr = "0";
			}

			tLevel.text = "Level: " + levelStr;
			tRank.text = "Rank: " + phpLogin.curRank.Commas();

			// XP and the remaining need are floored and scaled by Game.xpCoef for display only;
			// the slider uses the unscaled values.
			int shownXP = Mathf.FloorToInt(phpLogin.xp);
			string shownXPStr = "0";
			if (shownXP > 0)
				shownXPStr = Mathf.FloorToInt(shownXP * Game.xpCoef).Commas();

			tXP.text = "XP: " + shownXPStr;

			int shownNeed = Mathf.FloorToInt(phpLogin.xpNeeded - phpLogin.xp);

			tNeed.text = "Need: " + Mathf.FloorToInt(shownNeed * Game.xpCoef).Commas();

			int xpAtPreviousLevel = Game.calcXPNeededForLevel(phpLogin.curLevel);
			int xpEarnedThisLevel = phpLogin.xp - xpAtPreviousLevel;
			int xpLevelRange = phpLogin.xpNeeded - xpAtPreviousLevel;

			if (slider_XP)
			{
				slider_XP.gameObject.SetActive(true);
				// The slider shows progress within the current level; if that level starts at 100
				// XP, the next needs 200 and xp is 150, the value is 50 / 100 = 0.5.
				slider_XP.value = (float)xpEarnedThisLevel / xpLevelRange;
			}
		}
	}
}
