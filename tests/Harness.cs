using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using AW3Patches;
using AW3Patches.Patches;
using BepInEx.Bootstrap;
using GameServer;
using Martian;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads the plug-in once, as the start does, then for each test: a fresh game server
    /// stand-in (the plug-in's test-server setting points the game at it), a fresh game folder,
    /// and no scene. Frames are stepped faster than real time.
    /// </summary>
    public static class H
    {
        /// <summary>
        /// Filled by Tee and read through Log, both under a lock on this builder, so writes from
        /// any thread never interleave with a read.
        /// </summary>
        static readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// What the plug-in printed while it loaded, captured before the first Reset clears the
        /// log.
        /// </summary>
        public static readonly string StartLog;
        /// <summary>
        /// Unique for each run; each test's data folder is created under it by Reset.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "martian-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string CrashLogPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "ExitCrashDiagnostic.log");
        public static Server Server;
        public static Store Store => Server.Store;

        /// <summary>A copy of the requests the server has seen, taken under the lock its handlers hold.</summary>
        public static System.Collections.Generic.List<(string endpoint, System.Collections.Generic.Dictionary<string, string> form)> Received
        {
            // ToList gives a snapshot, so requests that arrive later do not change a list a test
            // is already searching.
            get { lock (Store) return Store.received.ToList(); }
        }
        public static string Url;

        /// <summary>
        /// Only the two Write overloads are overridden, and both append to log; inner is used just
        /// for its Encoding and receives none of the text.
        /// </summary>
        class Tee : TextWriter
        {
            readonly TextWriter inner;
            public Tee(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value) { lock (log) log.Append(value); }
            public override void Write(string value) { lock (log) log.Append(value); }
        }

        static H()
        {
            // Set before the plug-in loads, so anything it writes at start goes under Root.
            Application.persistentDataPath = Root;
            // Redirected before loading the plug-in, so StartLog holds its start-up output.
            Console.SetOut(new Tee(Console.Out));
            Start.Scenes.Register();
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            StartLog = Log;
            Reset();
            // Blocks until the new server answers one request, so it is listening before the first
            // test runs.
            new System.Net.Http.HttpClient().GetStringAsync(Url + "getPhotonAppID.php").Wait();
            Plugin.UseTestServer.Value = true;
        }

        public static string Log { get { lock (log) return log.ToString(); } }

        public static void Reset(Action<Store> seed = null)
        {
            // The old server is disposed before a new one is made, so only one is running at a
            // time.
            Server?.Dispose();
            Url = FreeUrl();
            Store store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            // The seed callback edits the store after it is loaded and before the server is built
            // from it, so a test sees its changes from the very first request.
            seed?.Invoke(store);
            Server = new Server(store, Url);
            // Each Reset gets a new port, so the host setting has to be updated every time.
            Plugin.TestServerHost.Value = Url;
            Plugin.RoundTimeOverrideEnabled.Value = true;
            // Three-second rounds keep match tests short; tests that need longer rounds raise this
            // after Reset.
            Plugin.RoundTimeOverrideSeconds.Value = 3;

            Engine.Reset();
            PhotonCloud.Reset();
            PhotonNetwork.player.CustomProperties.Clear();
            Plugin.Instance.StopAllCoroutines();
            phpLogin.logout();
            PlayerBanState.RoomEntry = PlayerBanState.ChatGame = PlayerBanState.ChatLobby = null;
            // Clears these private static fields by reflection so flags such as _exitTriggered
            // from one test cannot block the same step in the next.
            foreach (var (type, field) in new[] { (typeof(PostRoundBanCheck), "_exitTriggered"), (typeof(PostRoundBanCheck), "_roomEntryBanHandled"),
                (typeof(NicknameServerNotify), "_lastKnownNickname") })
                type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // Restores the shadow distance that the graphics tests change and later expect to be
            // 150 again.
            QualitySettings.shadowDistance = 150;
            // A new folder for each test, so files written under persistentDataPath never carry
            // over between tests.
            Application.persistentDataPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            // Cleared last, so a test's log holds only what happened after its own reset.
            lock (log) log.Clear();
        }

        public static string FreeUrl()
        {
            // Port 0 makes the operating system pick an unused port; the listener is stopped
            // straight away, so the port is only likely, not guaranteed, to still be free when the
            // server binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Ban time in the server's "yyyyMMdd HH:mm:ss" UTC form; a negative count gives a time in
        /// the past, so Ban(-1) is an already expired ban.
        /// </summary>
        public static string Ban(int hours) => DateTime.UtcNow.AddHours(hours).ToString("yyyyMMdd HH:mm:ss");

        public static void Frames(float seconds, float dt = 0.05f)
        {
            // One Engine.Frame per dt of game time; Frames(1) with the default 0.05 steps about 20
            // frames, and Frames(0.05f) steps exactly one.
            for (float t = 0; t < seconds; t += dt) Engine.Frame(dt);
        }

        /// <summary>Steps frames until the condition holds; fails after maxSeconds of game time and 5 s of real time.</summary>
        public static void Until(Func<bool> condition, float maxSeconds = 30f)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (float t = 0; !condition(); t += 0.05f)
            {
                // Fails only once both limits are passed, so a short maxSeconds still allows up to
                // 5 real seconds; the message carries the last 3000 characters of the log.
                Assert.True(t < maxSeconds || clock.Elapsed.TotalSeconds < 5, "timed out; log: " + Log.Substring(Math.Max(0, Log.Length - 3000)));
                Engine.Frame(0.05f);
                // The short sleep gives background HTTP tasks real time to finish between frames.
                System.Threading.Thread.Sleep(1);
            }
        }

        public static void Menu()
        {
            SceneManager.LoadScene(Start.Scenes.Menu);
            // Returns once Photon is in the lobby and the main menu exists.
            Until(() => PhotonNetwork.insideLobby && MainMenu.s);
        }

        public static void Guest()
        {
            Menu();
            phpLogin.s.playAsGuest();
            Until(() => phpLogin.logged);
        }

        public static void Login(string login)
        {
            // Stored before the menu loads, so the menu logs in with this account by itself.
            PlayerPrefs.SetString("login", login);
            Menu();
            Until(() => phpLogin.logged);
        }

        /// <summary>Creates a room, goes through the garage into the map and, given a side, waits for the round.</summary>
        public static void Match(string team = "red")
        {
            MainMenu.s.createRoom(0);
            Until(() => GarageUI.s != null);
            MainMenu.s.loadChosenMap();
            Until(() => CanvasGame.s && CanvasGame.s.chooseTeamPanel.activeSelf);
            // With no side, the match is left at the open team-choice panel.
            if (team == null) return;
            CanvasGame.s.chooseTeam(team);
            Until(() => Game.s.gameState == GameState.Started);
        }
    }
}
