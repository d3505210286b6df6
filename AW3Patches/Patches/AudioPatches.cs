/*
 * Harmony prefixes on AudioSource's two PlayOneShot overloads and two Play overloads send the clip
 * about to play to AudioClipLoadGuard.IsPlayable, and a false answer makes Harmony skip the
 * original call. AudioSuppressionPatch is separate and runs only when its config flag is on. It
 * silences the AudioListener and starts a coroutine on the plugin instance. Every quarter second,
 * that coroutine re-applies the silence and destroys each AudioSource it finds.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace AW3Patches.Patches {
    // Skips playback of clips whose audio data failed to load.
    internal static class AudioClipLoadGuard {
        /// <summary>
        /// A null clip is rejected without logging. A clip whose load failed is rejected and logged
        /// with the caller's label and the clip name. Any other load state, such as Loading or
        /// Unloaded, is allowed through.
        /// </summary>
        internal static bool IsPlayable(AudioClip clip, string source) {
            if (clip == null) return false;
            if (clip.loadState == AudioDataLoadState.Failed) {
                CrashSafeLog.Write("AudioClipLoadGuard: skipped " + source + " - clip \"" + clip.name + "\" loadState=Failed");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(AudioSource), "PlayOneShot", new System.Type[] { typeof(AudioClip) })]
    internal static class PlayOneShot1ArgGuardPatch {
        // Harmony binds the clip parameter by name to the original call's argument, and returning
        // false skips the original PlayOneShot.
        private static bool Prefix(AudioClip clip) {
            return AudioClipLoadGuard.IsPlayable(clip, "PlayOneShot(clip)");
        }
    }

    [HarmonyPatch(typeof(AudioSource), "PlayOneShot", new System.Type[] { typeof(AudioClip), typeof(float) })]
    internal static class PlayOneShot2ArgGuardPatch {
        private static bool Prefix(AudioClip clip) {
            return AudioClipLoadGuard.IsPlayable(clip, "PlayOneShot(clip, volumeScale)");
        }
    }

    [HarmonyPatch(typeof(AudioSource), "Play", new System.Type[] { })]
    internal static class PlayNoArgGuardPatch {
        // Play() receives no clip, so the prefix checks the clip already assigned to the source
        // through __instance.
        private static bool Prefix(AudioSource __instance) {
            return AudioClipLoadGuard.IsPlayable(__instance.clip, "Play()");
        }
    }

    [HarmonyPatch(typeof(AudioSource), "Play", new System.Type[] { typeof(ulong) })]
    internal static class PlayDelayedGuardPatch {
        private static bool Prefix(AudioSource __instance) {
            return AudioClipLoadGuard.IsPlayable(__instance.clip, "Play(delay)");
        }
    }

    // Mutes and pauses audio globally and keeps destroying every AudioSource it finds.
    internal static class AudioSuppressionPatch {
        internal static void StartIfEnabled() {
            if (!Plugin.AudioSuppressionEnabled.Value) return;
            Plugin.Logger.LogWarning("AudioSuppressionPatch: AUDIO SUPPRESSION ACTIVE - all AudioSources will be destroyed on sight, for the §7 audio-theory test. Never ship a build with this on.");
            AudioListener.pause = true;
            AudioListener.volume = 0f;
            Plugin.Instance.StartCoroutine(SweepLoop());
        }

        private static IEnumerator SweepLoop() {
            // Pause and volume are set again on every pass, so anything that resets them is
            // overridden within a quarter second. Destroy removes only the AudioSource component
            // and leaves its GameObject. The realtime wait keeps the sweep running even when
            // Time.timeScale is zero.
            while (true) {
                AudioListener.pause = true;
                AudioListener.volume = 0f;
                AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
                if (sources.Length != 0) {
                    CrashSafeLog.Write($"AudioSuppressionPatch: destroying {sources.Length} AudioSource(s)");
                    foreach (AudioSource source in sources) {
                        UnityEngine.Object.Destroy(source);
                    }
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }
    }
}
