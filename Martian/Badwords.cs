/*
 * Strips the listed words out of nicknames.
 */
using System.Text.RegularExpressions;

namespace Martian
{
    public static class Badwords
    {
        static readonly string[] words = { "fuck", "shit", "bitch", "cunt", "asshole" };

        /// <summary>Removes every listed word, whatever its case.</summary>
        public static string CleanNickname(string nickname)
        {
            foreach (string word in words)
                nickname = Regex.Replace(nickname, Regex.Escape(word), "", RegexOptions.IgnoreCase);
            return nickname;
        }
    }
}
