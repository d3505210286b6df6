using UnityEngine;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>Shown while logged out; txtInfo shows phpLogin's formText once it is set.</summary>
    public class LoginPanel : MonoBehaviour
    {
        public static LoginPanel s;

        public GameObject panel;
        public Text txtInfo;

        void Awake()
        {
            s = this;
        }

        void Update()
        {
            panel.SetActive(!phpLogin.logged);
            if (phpLogin.s && !string.IsNullOrEmpty(phpLogin.s.formText))
                txtInfo.text = phpLogin.s.formText;
        }
    }
}
