/*
 * Runs a two-step report flow. open fills the selection list, and a click moves to a single
 * confirm button. Confirming sends the report to that Player, marks the player as reported, and
 * closes the panel through OnClose.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>Lists the other players; choosing one shows the confirm buttons for reporting them.</summary>
    public class ReportPanel : MonoBehaviour
    {
        public GameObject selectPlayerPanel;
        public GameObject confirmPanel;
        public Transform playerBtnsContainer;
        public Transform btnsContainer;
        public Button confirmPlayerBtnPrefab;

        /// <summary>
        /// Created inline rather than by serialization, so it already exists when Awake adds the
        /// listener that hides the panel.
        /// </summary>
        [System.NonSerialized] public UnityEvent OnClose = new UnityEvent();

        void Awake()
        {
            OnClose.AddListener(() => gameObject.SetActive(false));
        }

        public void open()
        {
            gameObject.SetActive(true);
            selectPlayerPanel.SetActive(true);
            confirmPanel.SetActive(false);
            playerBtnsContainer.DestroyChildren();
            foreach (Player player in FindObjectsOfType<Player>())
            {
                // Skips the local player and anyone already reported, so each other player can be
                // reported only once while that object exists.
                if (player.isClient || player.reported)
                    continue;
                Button btn = Instantiate(confirmPlayerBtnPrefab, playerBtnsContainer);
                btn.GetComponentInChildren<Text>().text = player.nickname + " - [" + player.curLevel + "]";
                btn.onClick.AddListener(() => showConfirmPanel(player));
            }
        }

        public void showConfirmPanel(Player confirmPlayer)
        {
            selectPlayerPanel.SetActive(false);
            confirmPanel.SetActive(true);
            // Old confirm buttons are removed first, so only one remains.
            btnsContainer.DestroyChildren();
            Button btn = Instantiate(confirmPlayerBtnPrefab, btnsContainer);
            btn.GetComponentInChildren<Text>().text = confirmPlayer.nickname + " - [" + confirmPlayer.curLevel + "]\nReport";
            btn.onClick.AddListener(() =>
            {
                // SendMessage reaches the private sendReport method on the target's Player. The
                // report type is always "cheating".
                confirmPlayer.SendMessage("sendReport", "cheating");
                confirmPlayer.reported = true;
                OnClose.Invoke();
            });
        }
    }
}
