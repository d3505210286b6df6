using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Start
{
    /// <summary>
    /// Does the hosts' part: the loader creates the plug-in, the engine loads the menu scene and
    /// runs frames until Application.Quit(). The game server stand-in runs beside it unless
    /// --no-server is given. The game's folder is the current directory.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameServer.Server server = null;
            if (!args.Contains("--no-server"))
            {
                string host = Martian.GameData.Load().host;
                server = new GameServer.Server(GameServer.Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")), host);
                Console.WriteLine("Game server stand-in listening on " + host);
            }
            Scenes.Register();
            Chainloader.LoadPlugins(typeof(AW3Patches.Plugin).Assembly);
            SceneManager.LoadScene(Scenes.Menu);
            Engine.Run();
            server?.Dispose();
            return 0;
        }
    }
}
