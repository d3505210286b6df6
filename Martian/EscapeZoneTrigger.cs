/*
 * Handles a collider entering this trigger by looking for a Player component on the collider or
 * any of its parents.
 */
using UnityEngine;

namespace Martian
{
    public class EscapeZoneTrigger : MonoBehaviour
    {

        void OnTriggerEnter(Collider col)
        {
            Player player = col.GetComponentInParent<Player>();

            if (player)
            {
            }
        }
    }
}
