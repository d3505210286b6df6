/*
 * A coroutine samples the entity's position once a second and keeps the highest speed seen in
 * topAvgSpeed. The value never decreases.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Martian
{
    /// <summary>Anti-cheat figure: the top average speed of its entity over each second of the clock.</summary>
    public class HackOff : MonoBehaviour
    {
        public int topAvgSpeed;

        PlayerEntity pe;
        DateTime lastTime;
        Vector3 lastPos;

        void Start()
        {
            pe = GetComponent<PlayerEntity>();
            lastTime = DateTime.Now;
            lastPos = pe.tf.position;
            StartCoroutine(step());
        }

        IEnumerator step()
        {
            while (true)
            {
                yield return new WaitForSeconds(1f);
                DateTime now = DateTime.Now;
                // Elapsed time comes from the wall clock, not from the game clock that timed the
                // wait. For example, 50 units over 2.0 real seconds records 25, truncated to an
                // int. A non-positive interval is skipped, but the baseline is still reset.
                double seconds = (now - lastTime).TotalSeconds;
                if (seconds > 0)
                    topAvgSpeed = Math.Max(topAvgSpeed, (int)(Vector3.Distance(pe.tf.position, lastPos) / seconds));
                lastTime = now;
                lastPos = pe.tf.position;
            }
        }
    }
}
