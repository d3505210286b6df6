/*
 * Shows or hides its GameObject when either of two static events fires, for game state or for
 * network status. For game state, a non-empty include list lets through only the listed states,
 * and otherwise the exclude list is checked. For network status, the object changes only when the
 * status is in a list. Handlers stay subscribed while the object is inactive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Martian
{
    public class GameStateExclusiveObj : MonoBehaviour
    {
        [SerializeField]
        List<GameState> includeStates = new List<GameState>();
        [SerializeField]
        List<GameState> excludeStates = new List<GameState>();

        [Space(20)]
        [SerializeField]
        List<NetStatus> includeNetStatus = new List<NetStatus>();
        [SerializeField]
        List<NetStatus> excludeNetStatus = new List<NetStatus>();


        void Awake()
        {
            Game.onStateChange += gameStateChanged;
            NetworkStatus.onStatusChange += netStatusChanged;
        }


        void gameStateChanged(GameState newState)
        {
            bool elementEnabled = true;

            // With includeStates empty, every state shows the object unless it is in
            // excludeStates.
            if (this.includeStates.Count > 0 && !this.includeStates.Contains(newState))
            {
                elementEnabled = false;
            }
            else if (this.excludeStates.Contains(newState))
            {
                elementEnabled = false;
            }
            gameObject.SetActive(elementEnabled);
        }

        void netStatusChanged(NetStatus newNetStatus)
        {
            if (gameObject == null)
            {
                MonoBehaviour.print("NULL: " + this);
                return;
            }


            // A status found in neither list leaves the object as it is; one found in both lists
            // ends up active, because include is checked last.
            if (excludeNetStatus.Contains(newNetStatus))
            {
                gameObject.SetActive(false);
            }

            if (includeNetStatus.Contains(newNetStatus))
            {
                gameObject.SetActive(true);
            }

        }

        /// <summary>
        /// Unsubscribing keeps the static events from calling into a destroyed object.
        /// </summary>
        void OnDestroy()
        {
            Game.onStateChange -= gameStateChanged;
            NetworkStatus.onStatusChange -= netStatusChanged;
        }
    }
}
