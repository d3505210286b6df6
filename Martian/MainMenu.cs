/*
 * Drives the lobby UI over Photon. Room buttons are rebuilt from PhotonNetwork.GetRoomList when
 * the lobby is joined, when the room list updates, and when the Lobby or Find tab is shown.
 * createRoom and joinRoom record chosenMap before calling Photon. OnJoinedRoom overwrites
 * chosenMap from the room's "map" property and opens the garage. loadChosenMap turns the stored
 * index into a scene name through mapSceneNames.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>
    /// The lobby's content: tab panels, the room list, creating and joining rooms, the garage after
    /// joining, and loading the chosen map.
    /// </summary>
    public class MainMenu : MonoBehaviour
    {
        public static MainMenu s;

        /// <summary>
        /// Holds scene names indexed by map number. A room's "map" property stores one of these
        /// indexes.
        /// </summary>
        public static string[] mapSceneNames = { "Arena" };

        public GameObject garagePanel;

        [System.NonSerialized] public int chosenMap;

        void Awake()
        {
            s = this;
        }

        void Start()
        {
            if (PhotonNetwork.insideLobby)
                updateRoomListing();
        }

        /// <summary>
        /// Shows the content of the Lobby, Find, Leaders and News tabs; other tabs leave it as it is.
        /// Showing a tab with room or create-room buttons rebuilds the listing.
        /// </summary>
        public void setTab(string tabName)
        {
            // Does nothing before login, and does nothing for any other tab name, so the panels
            // stay as they are.
            if (!phpLogin.logged || !(tabName is "Lobby" or "Find" or "Leaders" or "News"))
                return;
            SplashUI ui = SplashUI.s;
            ui.panel_RoomListing.SetActive(tabName == "Lobby");
            ui.panel_createRoom.SetActive(tabName == "Find");
            ui.panel_leaders.SetActive(tabName == "Leaders");
            ui.panel_news.SetActive(tabName == "News");
            if (tabName is "Lobby" or "Find")
                updateRoomListing();
        }

        public void updateGUI()
        {
            RoomInfo[] rooms = PhotonNetwork.GetRoomList();
            // Totals the players over every listed room: for example, rooms of 3 and 5 give "8
            // players in 2 rooms".
            SplashUI.s.playersRoomsTxt.text = rooms.Sum(r => r.PlayerCount) + " players in " + rooms.Length + " rooms";
        }

        public void createRoom(int mapIndex)
        {
            chosenMap = mapIndex;
            RoomOptions options = new RoomOptions { MaxPlayers = 10 };
            options.CustomRoomProperties["map"] = mapIndex;
            // The integer Random.Range excludes its upper bound, so the suffix runs from 1 to 999.
            // It only lowers the chance that rooms from the same nickname share a name.
            PhotonNetwork.CreateRoom(phpLogin.formNickname + "'s room " + Random.Range(1, 1000), options, TypedLobby.Default);
        }

        public void joinRoom(string roomName, string mapName, int mapIndex, bool isFull)
        {
            if (isFull)
            {
                Game.s.inform(roomName + " is full");
                return;
            }
            print("Joining " + roomName + " on " + mapName);
            chosenMap = mapIndex;
            PhotonNetwork.JoinRoom(roomName);
        }

        /// <summary>One button per listed room under SplashUI's room list.</summary>
        public void updateRoomListing()
        {
            SplashUI ui = SplashUI.s;
            ui.roomBtnsParentTF.DestroyChildren();
            foreach (RoomInfo room in PhotonNetwork.GetRoomList())
            {
                // Rooms without an int "map" property fall back to map 0.
                int mapIndex = room.CustomProperties["map"] is int m ? m : 0;
                bool isFull = room.PlayerCount >= room.MaxPlayers;
                GameObject btn = Instantiate(ui.roomBtnPrefab, ui.roomBtnsParentTF);
                btn.GetComponentInChildren<Text>(true).text = room.Name + "  " + room.PlayerCount + "/" + room.MaxPlayers;
                // Each button keeps its own iteration's room and fullness. Clicking a full room
                // only shows a message.
                btn.GetComponent<Button>().onClick.AddListener(() => joinRoom(room.Name, mapSceneNames[mapIndex], mapIndex, isFull));
            }
            updateGUI();
        }

        public void loadChosenMap()
        {
            SceneManager.LoadScene(mapSceneNames[chosenMap]);
        }

        void OnJoinedLobby()
        {
            updateRoomListing();
        }

        void OnReceivedRoomListUpdate()
        {
            updateRoomListing();
        }

        void OnJoinedRoom()
        {
            // The room's own map overrides the index chosen before joining, so a joiner loads the
            // creator's map.
            if (PhotonNetwork.room.CustomProperties["map"] is int m)
                chosenMap = m;
            garagePanel.SetActive(true);
        }

        void OnLeftRoom()
        {
            garagePanel.SetActive(false);
        }
    }
}
