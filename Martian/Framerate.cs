/*
 * Keeps a smoothed frame rate that other code reads through the static s.
 */
using UnityEngine;

namespace Martian
{
    public class Framerate : MonoBehaviour
    {
        public static Framerate s;

        /// <summary>Frames per second, smoothed over recent frames.</summary>
        public float fpsAvg;

        void Awake()
        {
            s = this;
        }

        void Update()
        {
            if (Time.unscaledDeltaTime > 0)
                fpsAvg = fpsAvg == 0 ? 1f / Time.unscaledDeltaTime : fpsAvg * 0.9f + 0.1f / Time.unscaledDeltaTime;
        }
    }
}
