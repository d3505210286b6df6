/*
 * Checks the plugin after start-up. It covers the generated config file, the Harmony patch list in
 * the start log, crash-log mirroring of Unity logging, the audio clip guard and audio suppression,
 * the DateTime.Now transpiler and the forced Photon version. Most assertions read files and logs
 * written during start-up, reached through H.Root, H.StartLog, H.Log and H.CrashLogPath. Tests
 * that change a Plugin config entry restore it in finally, so later tests run with the usual
 * values.
 */
using System.IO;
using System.Linq;
using AW3Patches;
using AW3Patches.Patches;
using HarmonyLib;
using Martian;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Runs before every test, since xUnit builds a new instance for each one.
        /// </summary>
        public PluginTests() => H.Reset();

        [Fact]
        public void P1_Load_WritesEveryKeyAndAppliesEveryPatchClass()
        {
            // The file is named after the plugin GUID under BepInEx/config. Each key must start a
            // line and be followed by " = ", so a key that appears only inside a comment or a
            // longer name does not count.
            string cfg = File.ReadAllText(Path.Combine(H.Root, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg"));
            foreach (string key in new[] { "ExitCrashDiagnosticsEnabled", "RoundTimeOverrideEnabled", "RoundTimeOverrideSeconds", "PostRoundBanCheckEnabled",
                "UseTestServer", "TestServerHost", "HardcodedPhotonVersionEnabled", "HardcodedPhotonVersion", "AutomationEnabled", "AutomationScriptPath",
                "AutomationLoopCount", "AutomationSettleSeconds", "AudioSuppressionEnabled", "TelemetryEnabled" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("AutomationLoopCount = 20", cfg);

            // Each patched method must appear in the start log as two spaces, the declaring type's
            // full name, a dot and the method name.
            var patched = Harmony.GetAllPatchedMethods().ToList();
            Assert.Contains($"Harmony patched {patched.Count} method(s):", H.StartLog);
            Assert.DoesNotContain("Harmony patching failed", H.StartLog);
            foreach (var m in patched) Assert.Contains($"  {m.DeclaringType.FullName}.{m.Name}", H.StartLog);
            // owners is every class that supplies a prefix, postfix or transpiler. Every type in
            // the plugin assembly marked directly with HarmonyPatch (inherit false) must be among
            // them, and there must be 45 of those types.
            var owners = patched.Select(Harmony.GetPatchInfo).SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers))
                .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
            Assert.Equal(45, patchClasses.Count);
            Assert.All(patchClasses, t => Assert.Contains(t, owners));
        }

        [Fact]
        public void P2_CrashLog_GetsEachLineAtOnceMirrorsUnityLogAndStopsWhenOff()
        {
            // Each line is read back right after its Debug call with no flush, so the crash log
            // must be written through immediately.
            Assert.Contains("==== Session start", File.ReadAllText(H.CrashLogPath));
            Debug.Log("p2 plain line");
            Assert.Contains("[UnityLog:Log] p2 plain line", File.ReadAllText(H.CrashLogPath));
            Debug.LogError("p2 error line");
            string text = File.ReadAllText(H.CrashLogPath);
            Assert.Contains("[UnityLog:Error] p2 error line", text);
            // Error entries also carry a stack trace line that names this test method.
            Assert.Contains("[UnityLog:StackTrace]    at Tests.PluginTests.P2_CrashLog", text);
            // Switching the setting off must stop the mirroring at once. finally switches it back
            // so later tests still log.
            Plugin.ExitCrashDiagnosticsEnabled.Value = false;
            try
            {
                Debug.LogError("p2 hidden line");
                Assert.DoesNotContain("p2 hidden line", File.ReadAllText(H.CrashLogPath));
            }
            finally { Plugin.ExitCrashDiagnosticsEnabled.Value = true; }
        }

        [Fact]
        public void P4_AudioGuard_SkipsFailedClipsInEveryOverloadAndRefusesNull()
        {
            AudioSource source = new GameObject("speaker").AddComponent<AudioSource>();
            // The clip is marked Failed, so each of the four overloads must skip it and log once.
            // PlayOneShot(null) is refused without a guard line, which gives exactly four
            // AudioClipLoadGuard occurrences (split count minus one).
            var broken = new AudioClip { name = "broken", loadState = AudioDataLoadState.Failed };
            source.clip = broken;
            source.Play();
            source.Play(5);
            source.PlayOneShot(broken);
            source.PlayOneShot(broken, 0.5f);
            source.PlayOneShot(null);
            Assert.Empty(source.played);
            foreach (string overload in new[] { "Play()", "Play(delay)", "PlayOneShot(clip)", "PlayOneShot(clip, volumeScale)" })
                Assert.Contains("AudioClipLoadGuard: skipped " + overload + " - clip \"broken\" loadState=Failed", H.Log);
            Assert.Equal(4, H.Log.Split("AudioClipLoadGuard").Length - 1);

            // A clip with the default loadState plays through both paths, so played records it
            // twice, in call order.
            var good = new AudioClip { name = "good" };
            source.PlayOneShot(good);
            source.clip = good;
            source.Play();
            Assert.Equal(new[] { good, good }, source.played);
        }

        [Fact]
        public void P5_AudioSuppression_MutesAndDestroysSourcesKeepingObjects()
        {
            var speaker = new GameObject("speaker");
            speaker.AddComponent<AudioSource>();
            // Suppression starts only while the setting is on. finally resets the setting and
            // AudioListener so later tests get audio back.
            Plugin.AudioSuppressionEnabled.Value = true;
            try
            {
                AudioSuppressionPatch.StartIfEnabled();
                Assert.True(AudioListener.pause);
                Assert.Equal(0f, AudioListener.volume);
                // Raising the volume and adding a new source checks that suppression keeps acting
                // after it starts. The new source and the original source are destroyed and the
                // volume goes back to 0, but the speaker GameObject remains.
                AudioListener.volume = 1f;
                var later = new GameObject("later").AddComponent<AudioSource>();
                H.Frames(0.3f);
                Assert.True(later == null);
                Assert.True(speaker.GetComponent<AudioSource>() == null);
                Assert.True(speaker != null);
                Assert.Equal(0f, AudioListener.volume);
            }
            finally
            {
                Plugin.AudioSuppressionEnabled.Value = false;
                AudioListener.pause = false;
                AudioListener.volume = 1f;
            }
        }

        [Fact]
        public void P10_HackOff_ReadsUtcNowInStartAndStep()
        {
            // The start log must report one replaced DateTime.Now call exactly twice, once for
            // each method the test name lists.
            Assert.Equal(2, H.StartLog.Split("HackOffUtcNowTranspiler: replaced 1 DateTime.Now call(s)").Length - 1);
        }

        [Fact]
        public void P17_P18_SetAppIsLoggedWithTheForcedPhotonVersion()
        {
            // With the forced version on, gameVersion is 160, the peer's AppVersion appends _1.80
            // to it, and the SetApp log line quotes the app id and version.
            H.Menu();
            Assert.Equal("160", PhotonNetwork.gameVersion);
            Assert.Equal("160_1.80", PhotonNetwork.networkingPeer.AppVersion);
            Assert.Contains("PhotonSetAppDiagnosticPatch: SetApp(appId=\"local-photon-app\", gameVersion=\"160\")", H.Log);

            // Re-running the menu with the setting off must leave gameVersion at 137. finally
            // restores the setting.
            H.Reset();
            Plugin.HardcodedPhotonVersionEnabled.Value = false;
            try
            {
                H.Menu();
                Assert.Equal("137", PhotonNetwork.gameVersion);
            }
            finally { Plugin.HardcodedPhotonVersionEnabled.Value = true; }
        }
    }
}
