/*
 * Polls the server's chat endpoint and rebuilds the message list from each reply. Update counts
 * down in unscaled time and starts a "get" post every refreshSeconds once the player is logged in.
 * SendChat posts "send" with the typed text. Both go through post, where a successful reply
 * replaces isMod and every message button.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Martian
{
    /// <summary>
    /// Lobby chat through the server's chat.php: fetched every refreshSeconds while logged in, each
    /// line shown as a MsgBtn. isMod comes from the server's answer for this account. It is kept
    /// across scenes; a copy in a reloaded menu is dropped.
    /// </summary>
    public class SuperChat : MonoBehaviour
    {
        public static SuperChat s;

        public bool isMod;
        public InputField inputField;
        public Transform msgBtnsParentTF;
        public MsgBtn msgBtnPrefab;
        public float refreshSeconds = 3f;

        /// <summary>
        /// Starts at 0, so the first Update after login fetches at once. Unscaled time keeps
        /// polling steady even when timeScale changes.
        /// </summary>
        float cRefresh;

        [Serializable]
        class ChatLine
        {
            public string login;
            public string nickname;
            public string msg;
        }

        [Serializable]
        class ChatState
        {
            public bool isMod;
            public ChatLine[] lines;
        }

        void Awake()
        {
            // A second copy destroys itself before touching s, so the first instance and its
            // message buttons survive scene loads.
            if (s && s != this)
            {
                Destroy(gameObject);
                return;
            }
            s = this;
            DontDestroyOnLoad(gameObject);
        }

        void Start()
        {
            // onEndEdit also fires when the field loses focus, and SendChat ignores text that is
            // blank after trimming.
            inputField.onEndEdit.AddListener(text => SendChat());
        }

        void Update()
        {
            if (!phpLogin.logged)
                return;
            cRefresh -= Time.unscaledDeltaTime;
            if (cRefresh > 0)
                return;
            cRefresh = refreshSeconds;
            StartCoroutine(post("get", ""));
        }

        public void SendChat()
        {
            string text = inputField.text.Trim();
            if (text.Length == 0)
                return;
            inputField.text = "";
            StartCoroutine(post("send", text));
        }

        IEnumerator post(string command, string msg)
        {
            WWWForm form = new WWWForm();
            form.AddField("command", command);
            form.AddField("login", phpLogin.formLogin);
            form.AddField("nickname", phpLogin.formNickname);
            form.AddField("msg", msg);
            UnityWebRequest www = UnityWebRequest.Post(phpLogin.phpChatPath + "chat.php", form);
            yield return www.SendWebRequest();
            if (www.hasError())
                yield break;

            ChatState state;
            try
            {
                state = JsonUtility.FromJson<ChatState>(www.text());
            }
            catch (ArgumentException)
            {
                Debug.LogWarning("SuperChat: " + www.text());
                yield break;
            }
            isMod = state.isMod;
            msgBtnsParentTF.DestroyChildren();
            // A reply without lines still clears the old buttons, leaving the list empty.
            foreach (ChatLine line in state.lines ?? new ChatLine[0])
            {
                MsgBtn btn = Instantiate(msgBtnPrefab, msgBtnsParentTF);
                btn.login = line.login;
                btn.nickname = line.nickname;
                btn.msgText = line.msg;
            }
        }
    }
}
