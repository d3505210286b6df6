using Martian;
using UnityEngine;

namespace AW3Patches.Patches
{
    /// <summary>
    /// Symbol-cap checking/replacement for nicknames.
    /// </summary>
    internal static class NicknameValidation
    {
        /// <summary>Characters counted as symbols; every other character counts as a
        /// letter/digit.</summary>
        internal const string SymbolChars = "[]{}()<>-~_'.,;:";

        /// <summary>True when the nickname holds no more symbols than other characters,
        /// or is empty.</summary>
        internal static bool IsValid(string nickname)
        {
            // Null and empty nicknames pass and are never replaced.
            if (string.IsNullOrEmpty(nickname))
                return true;

            int symbols = 0;
            int others = 0;
            foreach (char character in nickname)
            {
                // Every character outside the list counts against the symbols, including spaces
                // and letters from any script.
                if (SymbolChars.IndexOf(character) >= 0)
                    symbols++;
                else
                    others++;
            }
            // A tie passes: "a.b." has 2 symbols and 2 others, so it is valid, while "a.." (2
            // against 1) is not.
            return symbols <= others;
        }

        /// <summary>Replacement names for nicknames that fail the symbol check.</summary>
        private static readonly string[] ReplacementNicknames = new string[]
        {
            "Escherichia",
            "Clostridioides",
            "Staphylococcus",
            "Klebsiella",
            "Pseudomonas",
            "Campylobacter",
            "Acineobacter",
            "Helicobacter",
            "Salmonella",
            "Listeria",
            "Helicobabacter"
        };

        /// <summary>
        /// The integer overload of Random.Range excludes the maximum, so the index runs from 0 to
        /// Length - 1. Every entry is reachable.
        /// </summary>
        internal static string PickReplacement()
            => ReplacementNicknames[Random.Range(0, ReplacementNicknames.Length)];

        /// <summary>One-shot fixer: if phpLogin.formNickname fails IsValid(), replaces it
        /// in place (and in PlayerPrefs) and returns the replacement; otherwise returns it
        /// unchanged.</summary>
        internal static string ValidateAndFix()
        {
            // Reads the game's current nickname field, not any text in the UI.
            string nickname = phpLogin.formNickname;
            if (IsValid(nickname))
                return nickname;

            string replacement = PickReplacement();
            Plugin.Logger.LogInfo($"NicknameValidation: \"{nickname}\" failed the symbol check, replaced with \"{replacement}\"");
            // Changes both the in-memory field and the saved preference, so the replacement
            // survives a restart.
            phpLogin.formNickname = replacement;
            PlayerPrefs.SetString("nickname", replacement);
            return replacement;
        }

        /// <summary>The field colour while the nickname being typed fails the symbol cap.</summary>
        internal static readonly Color InvalidFieldColor = new Color(1f, 0.6f, 0.6f);
    }
}
