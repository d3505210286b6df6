using UnityEngine;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>One lobby chat line. Its ban button hides the line on this client.</summary>
    public class MsgBtn : MonoBehaviour
    {
        public string login;
        public string nickname;
        public string msgText;
        public Button banBtn;
        public Text label;

        void Start()
        {
            label.text = nickname + ": " + msgText;
            banBtn.onClick.AddListener(() => Destroy(gameObject));
        }
    }
}
