using UnityEngine;

namespace Martian
{
    /// <summary>The garage shown after joining a room; s is set only while it shows.</summary>
    public class GarageUI : MonoBehaviour
    {
        public static GarageUI s;

        void OnEnable()
        {
            s = this;
        }

        void OnDisable()
        {
            if (s == this)
                s = null;
        }

        public void exitToLobby()
        {
            PhotonNetwork.LeaveRoom();
            gameObject.SetActive(false);
        }
    }
}
