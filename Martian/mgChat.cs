using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>In-room chat: a line ending the edit is sent, chat commands go to Admin first.</summary>
    public class mgChat : MonoBehaviour
    {
        public static mgChat s;

        public InputField inputField;
        public Text messagesText;
        public int maxLines = 8;

        readonly List<string> lines = new List<string>();

        void Awake()
        {
            s = this;
        }

        void Start()
        {
            // Only a line that can be sent goes through SendChat.
            inputField.onEndEdit.AddListener(text =>
            {
                if (canSend(text))
                    SendChat(PhotonTargets.All);
            });
        }

        void Update()
        {
            messagesText.text = string.Join("\n", lines);
        }

        public void addMessage(string nickname, string message)
        {
            lines.Add(nickname + ": " + message);
            if (lines.Count > maxLines)
                lines.RemoveAt(0);
        }

        /// <summary>A line is sent when it is not blank and the local player has chosen a side.</summary>
        bool canSend(string text) => text.Trim().Length > 0 && Game.s.hasClient;

        public void SendChat(PhotonTargets targets)
        {
            string text = inputField.text.Trim();
            if (!canSend(text))
                return;
            inputField.text = "";
            if (Admin.processChatCmd(text))
                return;
            Game.s.client.netPlayer.photonView.RPC("ReceiveProtectedChatMessage", targets, phpLogin.formNickname, text);
        }
    }
}
