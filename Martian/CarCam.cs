/*
 * Holds the camera view-mode flag, which other code reaches through the static s set in Awake.
 */
using UnityEngine;

namespace Martian
{
    public class CarCam : MonoBehaviour
    {
        public static CarCam s;

        public bool viewModeCockpit;

        void Awake()
        {
            s = this;
        }
    }
}
