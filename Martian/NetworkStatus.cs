using System;
using UnityEngine;

namespace Martian
{
    /// <summary>
    /// Raises onStatusChange when Photon's connection state changes, and once when the scene starts.
    /// </summary>
    public class NetworkStatus : MonoBehaviour
    {
        public static event Action<NetStatus> onStatusChange;

        NetStatus? status;

        void Update()
        {
            NetStatus now = PhotonNetwork.inRoom ? NetStatus.InRoom
                : PhotonNetwork.insideLobby ? NetStatus.InLobby
                : PhotonNetwork.connected ? NetStatus.Connected : NetStatus.Disconnected;
            if (now == status)
                return;
            status = now;
            onStatusChange?.Invoke(now);
        }
    }
}
