using System.Collections;
using Martian;
using MartianExtensions;
using UnityEngine;
using UnityEngine.Networking;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Server-side notification half of the nickname symbol-cap feature: pushes a
    /// changed (validated-and-fixed) nickname up to phpLogin.URL_playerUpdate, but only
    /// when it differs from the last value recorded, and never for guests.
    /// </summary>
    internal static class NicknameServerNotify
    {
        /// <summary>
        /// Starts as null, so before RecordServerValue runs, any non-null nickname counts as a
        /// change.
        /// </summary>
        private static string _lastKnownNickname;

        /// <summary>Records the value the server itself just returned, so NotifyIfChanged()
        /// only sends a request when the nickname really changed.</summary>
        internal static void RecordServerValue(string nickname)
        {
            _lastKnownNickname = nickname;
        }

        internal static void NotifyIfChanged(string nickname)
        {
            // Duplicate calls with the same value send nothing.
            if (nickname == _lastKnownNickname)
                return;
            // Updated before the guest and Game checks, so a skipped send still counts as recorded
            // and is not retried for that value.
            _lastKnownNickname = nickname;
            if (phpLogin.isGuest || Game.s == null)
                return;
            // Runs on Game.s, so the request stops if that object is destroyed.
            Game.s.StartCoroutine(PostNicknameUpdate(nickname));
        }

        /// <summary>POSTs hash (empty), login, nickname and xp to phpLogin.URL_playerUpdate.</summary>
        private static IEnumerator PostNicknameUpdate(string nickname)
        {
            WWWForm form = new WWWForm();
            // The hash field is always sent, and always empty.
            form.AddField("hash", "");
            form.AddField("login", phpLogin.loggedWithIP.Length > 0 ? phpLogin.loggedWithIP : phpLogin.formLogin);
            form.AddField("nickname", nickname);
            form.AddField("xp", phpLogin.curXP);

            UnityWebRequest www = UnityWebRequest.Post(phpLogin.URL_playerUpdate, form);
            yield return www.SendWebRequest();

            // anything other than "success" is logged as a failure
            if (www.hasError() || www.text() != "success")
                Plugin.Logger.LogWarning($"NicknameServerNotify: playerUpdate.php did not confirm success for nickname \"{nickname}\" (response=\"{www.text()}\", error={www.error})");
            else
                Plugin.Logger.LogInfo($"NicknameServerNotify: server acknowledged nickname update to \"{nickname}\"");
        }
    }
}
