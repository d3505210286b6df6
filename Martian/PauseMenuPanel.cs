/*
 * Holds the graphics-control flag, which other code reaches through the static s set in Awake.
 */
using UnityEngine;

namespace Martian
{
    public class PauseMenuPanel : MonoBehaviour
    {
        public static PauseMenuPanel s;

        public bool graphicsControlEnabled = true;

        void Awake()
        {
            s = this;
        }
    }
}
