using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Martian
{
    /// <summary>
    /// Holds the map's costly graphics objects. OnOptimizerStarted fires one frame after Start, once
    /// every other script has had its Start; while optimizeShadows is on, the shadow distance is
    /// shortened while the frame rate stays below minFps.
    /// </summary>
    public class Optimizer : MonoBehaviour
    {
        public static Optimizer s;

        [System.NonSerialized] public UnityEvent OnOptimizerStarted = new UnityEvent();

        public bool optimizeShadows = true;
        public Terrain t;
        public float maxDetailObjectDensity = 1f;
        public GameObject advancedWater;
        public GameObject simpleWater;
        public float minFps = 30f;
        public float minShadowDistance = 20f;

        ReflectionProbe[] refProbes = new ReflectionProbe[0];

        void Awake()
        {
            s = this;
        }

        IEnumerator Start()
        {
            refProbes = FindObjectsOfType<ReflectionProbe>();
            yield return null;
            OnOptimizerStarted.Invoke();
        }

        void Update()
        {
            if (optimizeShadows && Framerate.s && Framerate.s.fpsAvg < minFps && QualitySettings.shadowDistance > minShadowDistance)
                QualitySettings.shadowDistance = Mathf.Max(minShadowDistance, QualitySettings.shadowDistance * 0.9f);
        }

        public void enableRefProbes(bool enable)
        {
            foreach (ReflectionProbe probe in refProbes)
                probe.enabled = enable;
        }
    }
}
