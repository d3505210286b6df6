/*
 * Provides Photon RPC endpoints on a player object for chat delivery, the inactivity kick, and
 * flag grabs and drops sent to other machines.
 */
namespace Martian
{
    /// <summary>A player's network side: chat, kicks and flag calls.</summary>
    public class mgNetPlayer : Photon.MonoBehaviour
    {
        [PunRPC]
        public void ReceiveProtectedChatMessage(string nickname, string message)
        {
            if (mgChat.s)
                mgChat.s.addMessage(nickname, message);
        }

        public void kickPlayer()
        {
            Game.s.inform("Disconnected for inactivity", 3f);
            GameManager.s.LeaveRoom(false);
        }

        public void grabFlag(string teamNameTxt)
        {
            // PhotonTargets.Others skips this machine, so this call does not change the sender's
            // own flag state.
            photonView.RPC("rpcGrabFlag", PhotonTargets.Others, teamNameTxt);
        }

        public void dropFlag(string teamNameTxt)
        {
            photonView.RPC("rpcDropFlag", PhotonTargets.Others, teamNameTxt);
        }

        /// <summary>Another machine's player grabbed that team's flag.</summary>
        [PunRPC]
        void rpcGrabFlag(string teamNameTxt)
        {
            teamFlag(teamNameTxt).attachTo(GetComponent<PlayerEntity>(), "rpcGrabFlag");
        }

        /// <summary>Another machine's player dropped that team's flag.</summary>
        [PunRPC]
        void rpcDropFlag(string teamNameTxt)
        {
            Flag flag = teamFlag(teamNameTxt);
            // Drops the flag only if this player's entity holds it, so a late drop for a flag
            // someone else has since taken is ignored.
            if (flag.ownerPentity == GetComponent<PlayerEntity>())
                flag.drop("rpcDropFlag");
        }

        /// <summary>
        /// Returns the first Flag whose teamNameTxt matches, or null when none does.
        /// </summary>
        static Flag teamFlag(string teamNameTxt) => System.Array.Find(FindObjectsOfType<Flag>(), f => f.teamNameTxt == teamNameTxt);
    }
}
