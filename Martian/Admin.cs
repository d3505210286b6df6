/*
 * Handles in-game chat commands: a word after a slash selects a reply, which is shown through
 * Game.s.inform.
 */
using UnityEngine;

namespace Martian
{
    public static class Admin
    {
        /// <summary>True when text was a chat command ("/ping", "/fps", "/players") and was handled.</summary>
        public static bool processChatCmd(string text)
        {
            if (!text.StartsWith("/"))
                return false;
            // The command is the first space-separated word after the slash, lowercased, so "/PING
            // now" selects "ping". A bare "/" gives an empty word, which falls to default.
            switch (text.Substring(1).Split(' ')[0].ToLowerInvariant())
            {
                case "ping":
                    Game.s.inform("Ping: " + PhotonNetwork.GetPing());
                    return true;
                case "fps":
                    // When no Framerate exists, the value is 0 and the reply reads "FPS: 0".
                    Game.s.inform("FPS: " + Mathf.RoundToInt(Framerate.s ? Framerate.s.fpsAvg : 0));
                    return true;
                case "players":
                    Game.s.inform(PhotonNetwork.playerList.Length + " players");
                    return true;
                default:
                    return false;
            }
        }
    }
}
