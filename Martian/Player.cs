/*
 * Holds per-player state on a match object. Awake caches the network component, FixedUpdate counts
 * alive time, and doDamage applies clamped damage. A report arrives through SendMessage, posts a
 * form to the report URL, and then shows the outcome.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Martian
{
    /// <summary>A player in the match: who it is, its side, and what it deals and reports.</summary>
    public class Player : MonoBehaviour
    {
        public string nickname = "";
        public int curLevel;
        public int curXP;
        public TeamName team;
        public TeamName enemyTeamName;
        public bool isClient;
        public bool soldier;
        public bool reported;

        [System.NonSerialized] public mgNetPlayer netPlayer;
        [System.NonSerialized] public float aliveTime;

        void Awake()
        {
            netPlayer = GetComponent<mgNetPlayer>();
        }

        void FixedUpdate()
        {
            // Adds one physics step per call, so aliveTime counts scaled game seconds.
            aliveTime += Time.fixedDeltaTime;
        }

        /// <summary>Deals up to amount to the target's health and returns what was dealt.</summary>
        public float doDamage(PlayerEntity target, float amount)
        {
            if (target == null || target.health <= 0)
                return 0;
            // Never deals more than the target's remaining health: with health 30 and an amount of
            // 50, it deals and returns 30.
            float dealt = Mathf.Min(amount, target.health);
            target.addHealth(-dealt);
            return dealt;
        }

        /// <summary>Reached by SendMessage from the report panel.</summary>
        void sendReport(string type)
        {
            StartCoroutine(postReport(type));
        }

        IEnumerator postReport(string type)
        {
            WWWForm form = new WWWForm();
            PhotonView view = netPlayer != null ? netPlayer.photonView : null;
            form.AddField("type", type);
            form.AddField("login", phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin);
            form.AddField("nickname", phpLogin.formNickname);
            // The reported player's login comes from the "login" custom property its owner
            // published in GameManager.Start. It is empty when there is no view or owner.
            form.AddField("reportLogin", view != null && view.owner != null ? (string)view.owner.CustomProperties["login"] ?? "" : "");
            form.AddField("reportNickname", nickname);
            form.AddField("room", PhotonNetwork.room != null ? PhotonNetwork.room.Name : "");
            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_reportPlayer, form);
            yield return www.SendWebRequest();
            // The outcome is shown to the reporter either way, and no retry is made.
            Game.s.inform(www.hasError() ? "Report failed: " + www.error : "Report sent: " + nickname);
        }
    }
}
