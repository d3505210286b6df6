// Stand-in for the game's web server: the endpoints under the settings' host, answered from a
// small in-memory store of accounts, bans, reports and chat lines, seeded from a JSON file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace GameServer
{
    public class Account
    {
        public string login = "", nickname = "";
        public int xp, level, rank;
        public bool isMod, hardBanned;
    }

    public class Ban
    {
        public string expires = "", created = "", login = "", reason = "";
    }

    public class Store
    {
        public string appId = "local-photon-app";
        public string region = "eu";
        public int newestVersion = 161;
        public string message = "";
        public List<Account> accounts = new List<Account>();

        /// <summary>Bans by account, then by type (banRoomEntry, banChatGame, banChatLobby).</summary>
        public readonly Dictionary<string, Dictionary<string, Ban>> bans = new Dictionary<string, Dictionary<string, Ban>>();
        public readonly List<Dictionary<string, string>> reports = new List<Dictionary<string, string>>();
        public readonly List<Dictionary<string, string>> lobbyChat = new List<Dictionary<string, string>>();
        public readonly List<Dictionary<string, string>> roomChat = new List<Dictionary<string, string>>();

        /// <summary>Every request seen: its endpoint and form fields.</summary>
        public readonly List<(string endpoint, Dictionary<string, string> form)> received = new List<(string, Dictionary<string, string>)>();

        public static Store Load(string seedPath) =>
            JsonSerializer.Deserialize<Store>(File.ReadAllText(seedPath), new JsonSerializerOptions { IncludeFields = true });

        public Account Find(string login)
        {
            string plain = (login ?? "").Split('@')[0];
            return accounts.FirstOrDefault(a => a.login == plain);
        }

        public bool BanActive(string login, string type)
        {
            Ban ban = BanOf(login, type);
            return ban != null && DateTime.TryParseExact(ban.expires, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime expires) && expires > DateTime.UtcNow;
        }

        Ban BanOf(string login, string type) =>
            bans.TryGetValue((login ?? "").Split('@')[0], out var byType) && byType.TryGetValue(type, out Ban ban) ? ban : null;

        public void AddMetadata(string login, Dictionary<string, object> into)
        {
            foreach (string type in new[] { "banRoomEntry", "banChatGame", "banChatLobby" })
            {
                Ban ban = BanOf(login, type);
                if (ban == null) continue;
                into["metadata_" + type + "_expires"] = ban.expires;
                into["metadata_" + type + "_created"] = ban.created;
                into["metadata_" + type + "_login"] = ban.login;
                into["metadata_" + type + "_reason"] = ban.reason;
            }
        }
    }

    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public Store Store { get; }

        public Server(Store store, string prefix)
        {
            Store = store;
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            string body;
            try
            {
                string endpoint = context.Request.Url.Segments.Last();
                var form = new Dictionary<string, string>();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var fields = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    foreach (string key in fields.AllKeys) if (key != null) form[key] = fields[key];
                }
                bool json = (context.Request.Headers["Accept"] ?? "").Contains("application/json");
                lock (Store)
                {
                    Store.received.Add((endpoint, form));
                    body = Handle(endpoint, form, json, context.Request.RemoteEndPoint.Address.ToString());
                }
                if (body == null) context.Response.StatusCode = 404;
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                body = e.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "not found");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Get(Dictionary<string, string> form, string key) => form.TryGetValue(key, out string v) ? v : "";

        string Handle(string endpoint, Dictionary<string, string> form, bool json, string ip)
        {
            switch (endpoint)
            {
                case "getPhotonAppID.php":
                    if (!string.IsNullOrEmpty(Store.message)) return "inform-" + Store.message;
                    return EncryptAppId(Store.appId) + "~" + Store.region + "~" + Store.newestVersion;

                case "login.php":
                {
                    Account account = Store.Find(Get(form, "login"));
                    bool guest = Get(form, "guest") == "1";
                    if (account == null && guest)
                        Store.accounts.Add(account = new Account { login = Get(form, "login"), nickname = Get(form, "nickname") });
                    if (account == null) return "error-nologin";
                    if (account.hardBanned) return "dberror-8";
                    var data = new Dictionary<string, object>
                    {
                        ["login"] = account.login, ["nickname"] = account.nickname, ["loggedWithIP"] = guest ? account.login + "@" + ip : "",
                        ["xp"] = account.xp, ["level"] = account.level, ["rank"] = account.rank,
                        ["chatBanned"] = Store.BanActive(account.login, "banChatGame"),
                    };
                    Store.AddMetadata(account.login, data);
                    return JsonSerializer.Serialize(data);
                }

                case "playerUpdate.php":
                {
                    Account account = Store.Find(Get(form, "login"));
                    if (account == null) return "error-nologin";
                    string result = "success";
                    if (account.hardBanned) result = "dberror-8";
                    else
                    {
                        if (Get(form, "nickname").Length > 0) account.nickname = Get(form, "nickname");
                        // XP only grows: a post with an older total leaves the credited XP.
                        if (int.TryParse(Get(form, "xp"), out int xp) && xp > account.xp) account.xp = xp;
                    }
                    if (!json) return result;
                    var data = new Dictionary<string, object> { ["result"] = result };
                    Store.AddMetadata(account.login, data);
                    return JsonSerializer.Serialize(data);
                }

                case "reportPlayer.php":
                {
                    string type = Get(form, "type");
                    Store.reports.Add(form);
                    if (!type.StartsWith("ban")) return "success";
                    Account moderator = Store.Find(Get(form, "login"));
                    if (moderator == null || !moderator.isMod) return "error-notmod";
                    string target = Get(form, "reportLogin").Split('@')[0];
                    if (!Store.bans.TryGetValue(target, out var byType)) Store.bans[target] = byType = new Dictionary<string, Ban>();
                    byType[type] = new Ban
                    {
                        expires = Get(form, "expires"), login = moderator.login, reason = Get(form, "reason"),
                        created = DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture),
                    };
                    return "success";
                }

                case "chat.php":
                {
                    string command = Get(form, "command");
                    if (command == "logRoomChat")
                    {
                        Store.roomChat.Add(form);
                        return "success";
                    }
                    string login = Get(form, "login");
                    if (command == "send")
                    {
                        if (Store.BanActive(login, "banChatLobby")) return "error-chatban";
                        Store.lobbyChat.Add(new Dictionary<string, string> { ["login"] = login, ["nickname"] = Get(form, "nickname"), ["msg"] = Get(form, "msg") });
                    }
                    else if (command != "get") return null;
                    Account account = Store.Find(login);
                    return JsonSerializer.Serialize(new { isMod = account != null && account.isMod, lines = Store.lobbyChat.TakeLast(20) });
                }
            }
            return null;
        }

        /// <summary>AES-CBC with the all-zero 32-byte key and 16-byte IV the client decrypts with, base64.</summary>
        static string EncryptAppId(string appId)
        {
            using Aes aes = Aes.Create();
            aes.Key = new byte[32];
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(appId), new byte[16]));
        }

        public void Dispose() => listener.Close();
    }

    public static class Program
    {
        /// <summary>dotnet run --project stubs/GameServer [-- URL [SEED.json]]</summary>
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8187/";
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
            using var server = new Server(Store.Load(seed), prefix);
            Console.WriteLine("Game server stand-in listening on " + prefix + " - Ctrl+C to stop");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
