// Stand-in for Photon PUN (classic) and its cloud. The cloud is in-process: other players' rooms
// and other players in a room are added through PhotonCloud by whoever plays their part.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { return TryGetValue(key, out object v) ? v : null; }
            set { base[key] = value; }
        }
    }
}

public enum PhotonTargets { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

public enum CloudRegionCode { eu = 0, us = 1, asia = 2, jp = 3, au = 5, usw = 6, sa = 7, cae = 8, kr = 9, @in = 10, ru = 11, rue = 12, none = 4 }

public enum ClientState { Disconnected, Connecting, ConnectedToMaster, JoinedLobby, Joined }

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute { }

public class ServerSettings
{
    public string AppID = "";
    public CloudRegionCode PreferredRegion = CloudRegionCode.none;
}

public class PhotonPlayer
{
    static int nextId = 1;
    public int ID { get; } = nextId++;
    public string NickName = "";
    public bool IsLocal { get; internal set; }
    public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();
    public bool IsMasterClient => PhotonNetwork.room != null && PhotonNetwork.room.master == this;

    public void SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
    {
        foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
        // PUN passes the player and the changed keys to OnPhotonPlayerPropertiesChanged, and
        // raises it for changes to remote players too. Here only a local player's change queues
        // it, with no arguments, so only a handler without parameters is found.
        if (IsLocal) PhotonNetwork.Queue("OnPhotonPlayerPropertiesChanged");
    }

    public override string ToString() => "#" + ID + " '" + NickName + "'";
}

public class RoomInfo
{
    public string Name { get; internal set; }
    public int MaxPlayers { get; internal set; }
    public bool IsOpen { get; internal set; } = true;
    public virtual int PlayerCount { get; internal set; }
    public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();
    internal string gameVersion;
}

public class Room : RoomInfo
{
    internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();
    internal PhotonPlayer master;
    public override int PlayerCount => players.Count;
}

public class RoomOptions
{
    public byte MaxPlayers;
    public ExitGames.Client.Photon.Hashtable CustomRoomProperties = new ExitGames.Client.Photon.Hashtable();
}

public class TypedLobby
{
    public static readonly TypedLobby Default = new TypedLobby();
}

public class NetworkingPeer
{
    public string AppId { get; private set; }
    public string AppVersion { get; private set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetApp(string appId, string gameVersion)
    {
        AppId = appId.Trim();
        AppVersion = gameVersion + "_" + PhotonNetwork.versionPUN;
    }
}

public class PhotonView : UnityEngine.Behaviour
{
    public int viewID;
    public PhotonPlayer owner;
    public bool isMine => owner == null || owner.IsLocal;

    /// <summary>Runs the [PunRPC] method on this view's components where the target includes this client.</summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        PhotonCloud.SentRpcs.Add(methodName + "(" + string.Join(", ", parameters) + ") -> " + target);
        // Via-server targets run on the caller at once here. PUN runs them only when the server
        // sends them back.
        bool local = target != PhotonTargets.Others && target != PhotonTargets.OthersBuffered
            && (target != PhotonTargets.MasterClient || PhotonNetwork.isMasterClient);
        if (local) Run(methodName, parameters);
    }

    internal void Run(string methodName, object[] parameters)
    {
        foreach (UnityEngine.MonoBehaviour mb in GetComponents<UnityEngine.MonoBehaviour>())
        {
            var m = mb.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null && m.IsDefined(typeof(PunRPC), true)) m.Invoke(mb, parameters);
        }
    }
}

/// <summary>The cloud's side: rooms and players of other machines.</summary>
public static class PhotonCloud
{
    internal static readonly List<Room> rooms = new List<Room>();
    public static readonly List<string> SentRpcs = new List<string>();
    public static int Ping = 42;

    /// <summary>Another machine creates a room; its player is that room's master client.</summary>
    public static PhotonPlayer AddRoom(string name, string gameVersion, int maxPlayers, string nickname)
    {
        var owner = new PhotonPlayer { NickName = nickname };
        var room = new Room { Name = name, MaxPlayers = maxPlayers, gameVersion = gameVersion, master = owner };
        room.players.Add(owner);
        rooms.Add(room);
        PhotonNetwork.Queue("OnReceivedRoomListUpdate");
        return owner;
    }

    /// <summary>Another machine joins the room the local client is in.</summary>
    public static PhotonPlayer JoinOtherPlayer(string nickname, ExitGames.Client.Photon.Hashtable properties)
    {
        var player = new PhotonPlayer { NickName = nickname };
        foreach (var kv in properties) player.CustomProperties[kv.Key] = kv.Value;
        PhotonNetwork.room.players.Add(player);
        PhotonNetwork.Queue("OnPhotonPlayerConnected", player);
        return player;
    }

    /// <summary>Another machine's player leaves the room the local client is in.</summary>
    public static void LeaveOtherPlayer(PhotonPlayer player)
    {
        Room room = PhotonNetwork.room;
        room.players.Remove(player);
        // In PUN the player with the lowest actor number becomes master and OnMasterClientSwitched
        // is raised. Here the first player left in the list takes over and no callback is queued.
        if (room.master == player) room.master = room.players[0];
        PhotonNetwork.Queue("OnPhotonPlayerDisconnected", player);
    }

    /// <summary>Another machine's player calls an RPC: it runs here on the views that player owns.</summary>
    public static void RPC(PhotonPlayer sender, string methodName, params object[] parameters) =>
        PhotonNetwork.Later(() =>
        {
            foreach (PhotonView view in UnityEngine.Object.FindObjectsOfType<PhotonView>())
                if (view.owner == sender) view.Run(methodName, parameters);
        });

    public static void Reset()
    {
        rooms.Clear();
        SentRpcs.Clear();
        PhotonNetwork.room = null;
        PhotonNetwork.connectionStateDetailed = ClientState.Disconnected;
        PhotonNetwork.PhotonServerSettings = new ServerSettings();
        PhotonNetwork.pending.Clear();
    }
}

public static class PhotonNetwork
{
    public const string versionPUN = "1.80";
    public static ServerSettings PhotonServerSettings = new ServerSettings();
    public static string gameVersion { get; set; } = "";
    public static bool autoJoinLobby = true;
    public static NetworkingPeer networkingPeer { get; } = new NetworkingPeer();
    public static ClientState connectionStateDetailed { get; internal set; }
    public static PhotonPlayer player { get; } = new PhotonPlayer { IsLocal = true };
    public static Room room { get; internal set; }
    public static bool connected => connectionStateDetailed >= ClientState.ConnectedToMaster;
    public static bool insideLobby => connectionStateDetailed == ClientState.JoinedLobby;
    public static bool inRoom => room != null;
    public static bool isMasterClient => room != null && room.master == player;
    public static PhotonPlayer[] playerList => room != null ? room.players.ToArray() : new[] { player };
    public static string playerName { get { return player.NickName; } set { player.NickName = value; } }

    internal static readonly Queue<Action> pending = new Queue<Action>();

    static PhotonNetwork()
    {
        Engine.BeforeUpdate += () =>
        {
            for (int n = pending.Count; n > 0; n--) pending.Dequeue()();
        };
    }

    internal static void Queue(string callback, params object[] args) => Later(() => Engine.Broadcast(callback, args));
    internal static void Later(Action action) => pending.Enqueue(action);

    static void State(ClientState state, string callback)
    {
        Later(() => connectionStateDetailed = state);
        Queue(callback);
    }

    public static bool ConnectUsingSettings(string gameVersion)
    {
        if (connected)
        {
            Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'.");
            return false;
        }
        PhotonNetwork.gameVersion = gameVersion;
        networkingPeer.SetApp(PhotonServerSettings.AppID, gameVersion);
        connectionStateDetailed = ClientState.Connecting;
        if (string.IsNullOrEmpty(PhotonServerSettings.AppID))
        {
            // PUN's OnConnectionFail takes a DisconnectCause. It is queued here with no argument,
            // so a handler declaring that parameter is never called.
            State(ClientState.Disconnected, "OnConnectionFail");
            return false;
        }
        ToMaster();
        return true;
    }

    static void ToMaster()
    {
        State(ClientState.ConnectedToMaster, "OnConnectedToMaster");
        if (autoJoinLobby) JoinLobby();
    }

    public static bool JoinLobby()
    {
        State(ClientState.JoinedLobby, "OnJoinedLobby");
        Queue("OnReceivedRoomListUpdate");
        return true;
    }

    public static RoomInfo[] GetRoomList() =>
        insideLobby ? PhotonCloud.rooms.Where(r => r.gameVersion == gameVersion && r.IsOpen).ToArray<RoomInfo>() : new RoomInfo[0];

    public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        if (!connected || inRoom || PhotonCloud.rooms.Any(r => r.Name == roomName))
        {
            // In PUN, OnPhotonCreateRoomFailed and OnPhotonJoinRoomFailed get an error code and
            // message. Here they come with none, so only handlers without parameters run.
            Queue("OnPhotonCreateRoomFailed");
            return false;
        }
        // With a null roomName the Photon server makes up a name. Here the room is created under
        // the null name.
        var created = new Room { Name = roomName, MaxPlayers = roomOptions.MaxPlayers, gameVersion = gameVersion, master = player };
        foreach (var kv in roomOptions.CustomRoomProperties) created.CustomProperties[kv.Key] = kv.Value;
        created.players.Add(player);
        PhotonCloud.rooms.Add(created);
        Enter(created, "OnCreatedRoom");
        return true;
    }

    public static bool JoinRoom(string roomName)
    {
        Room target = PhotonCloud.rooms.FirstOrDefault(r => r.Name == roomName && r.gameVersion == gameVersion);
        if (!connected || inRoom || target == null || !target.IsOpen || (target.MaxPlayers > 0 && target.PlayerCount >= target.MaxPlayers))
        {
            Queue("OnPhotonJoinRoomFailed");
            return false;
        }
        target.players.Add(player);
        Enter(target, null);
        return true;
    }

    static void Enter(Room target, string callback)
    {
        Later(() => { room = target; connectionStateDetailed = ClientState.Joined; });
        if (callback != null) Queue(callback);
        Queue("OnJoinedRoom");
    }

    public static bool LeaveRoom()
    {
        if (room == null) return false;
        Room left = room;
        left.players.Remove(player);
        if (left.players.Count == 0) PhotonCloud.rooms.Remove(left);
        else if (left.master == player) left.master = left.players[0];
        Later(() => room = null);
        Queue("OnLeftRoom");
        ToMaster();
        return true;
    }

    public static void Disconnect()
    {
        if (room != null) LeaveRoom();
        pending.Clear();
        room = null;
        State(ClientState.Disconnected, "OnDisconnectedFromPhoton");
    }

    /// <summary>Only the master client may close another player's connection.</summary>
    public static bool CloseConnection(PhotonPlayer kickPlayer)
    {
        // PUN only asks the kicked client to leave, and the room changes when it does. Here the
        // player is removed at once.
        if (!isMasterClient || kickPlayer == null || kickPlayer.IsLocal || !room.players.Contains(kickPlayer)) return false;
        PhotonCloud.LeaveOtherPlayer(kickPlayer);
        return true;
    }

    public static bool SetMasterClient(PhotonPlayer masterClientPlayer)
    {
        if (room == null || !room.players.Contains(masterClientPlayer)) return false;
        Later(() => room.master = masterClientPlayer);
        Queue("OnMasterClientSwitched", masterClientPlayer);
        return true;
    }

    /// <summary>
    /// Gives the fixed PhotonCloud.Ping value while connected, not a measured round trip.
    /// </summary>
    public static int GetPing() => connected ? PhotonCloud.Ping : 0;
}

namespace Photon
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
