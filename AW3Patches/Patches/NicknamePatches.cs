using HarmonyLib;
using Martian;
using UnityEngine;
using UnityEngine.UI;

namespace AW3Patches.Patches
{
    /// <summary>
    /// After a successful readSavedPlayerData(), records the nickname the server returned,
    /// then fixes it if needed and reports a changed value back to the server.
    /// </summary>
    [HarmonyPatch(typeof(phpLogin), "readSavedPlayerData")]
    internal static class ReadSavedPlayerDataNicknamePatch
    {
        /// <summary>
        /// __result is readSavedPlayerData's own return value. When loading failed, nothing is
        /// recorded or sent.
        /// </summary>
        private static void Postfix(bool __result)
        {
            if (!__result)
                return;
            // Must run before ValidateAndFix. Then an unchanged valid name matches the recorded
            // value and sends nothing, while a replaced one differs and gets posted.
            NicknameServerNotify.RecordServerValue(phpLogin.formNickname);
            NicknameServerNotify.NotifyIfChanged(NicknameValidation.ValidateAndFix());
        }
    }

    /// <summary>
    /// Colours the nickname input field while the typed nickname fails the symbol cap,
    /// restoring the field's original colour once it passes.
    /// </summary>
    internal static class NicknameLiveFeedback
    {
        /// <summary>
        /// The first field seen supplies the "valid" colour for every later call, even on other
        /// fields.
        /// </summary>
        private static Color? _originalFieldColor;

        internal static void ApplyColor(InputField inputField, bool valid)
        {
            if (inputField == null || inputField.targetGraphic == null)
                return;

            // Captured lazily, before the first recolour, so the game's own colour is stored and
            // not the invalid tint.
            if (!_originalFieldColor.HasValue)
                _originalFieldColor = inputField.targetGraphic.color;

            inputField.targetGraphic.color = valid ? _originalFieldColor.Value : NicknameValidation.InvalidFieldColor;
        }
    }

    [HarmonyPatch(typeof(SplashUI), "newNicknameFieldOnChange")]
    internal static class NicknameLiveFeedbackPatch
    {
        /// <summary>
        /// Runs on every edit, so the colour follows each keystroke.
        /// </summary>
        private static void Postfix(SplashUI __instance)
        {
            InputField inputField = __instance.inputField_NewNickname != null
                ? __instance.inputField_NewNickname.GetComponent<InputField>()
                : null;
            if (inputField == null)
                return;

            // Checks the typed text, not phpLogin.formNickname.
            NicknameLiveFeedback.ApplyColor(inputField, NicknameValidation.IsValid(inputField.text));
        }
    }

    /// <summary>
    /// When editing of the new-nickname field ends, fixes the nickname if needed, shows the
    /// result, resets the field colour and reports a changed value to the server.
    /// </summary>
    [HarmonyPatch(typeof(SplashUI), "Start")]
    internal static class NicknameCommitHookPatch
    {
        /// <summary>
        /// Hooking in Start adds one listener per SplashUI Start call.
        /// </summary>
        private static void Postfix(SplashUI __instance)
        {
            InputField inputField = __instance.inputField_NewNickname != null
                ? __instance.inputField_NewNickname.GetComponent<InputField>()
                : null;
            if (inputField == null)
                return;

            inputField.onEndEdit.AddListener(delegate
            {
                // Fixes phpLogin.formNickname, not the field text directly. The field is then
                // overwritten with the result.
                string nickname = NicknameValidation.ValidateAndFix();
                if (__instance.tNickname != null)
                    __instance.tNickname.text = nickname;
                inputField.text = nickname;
                // Forced to the valid colour, since ValidateAndFix's result always passes the
                // symbol check.
                NicknameLiveFeedback.ApplyColor(inputField, true);
                NicknameServerNotify.NotifyIfChanged(nickname);
            });
        }
    }
}
