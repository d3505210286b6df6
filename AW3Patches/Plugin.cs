/*
 * Sets up the mod under BepInEx. Awake stores the plugin instance and logger in statics, binds
 * every setting to the plugin's config file, applies all Harmony patches found in this assembly,
 * and then starts the optional background features. The static fields are the state every patch
 * class reads, so they are all assigned before any patch or coroutine runs. Order matters in three
 * places: crash logging starts as soon as its own setting is bound, patching waits until every
 * setting exists, and the Start*IfEnabled calls come last.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Martian;
using UnityEngine;

namespace AW3Patches {
    /// <summary>
    /// BepInEx reads this attribute to identify and load the plugin. The same GUID is reused below
    /// as the Harmony instance id, so the patches applied here are recorded under this plugin as
    /// their owner.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin {
        /// <summary>
        /// The BepInEx logger is copied into a static so that static patch classes, which have no
        /// plugin instance, can still log.
        /// </summary>
        internal static ManualLogSource Logger;
        /// <summary>
        /// This is the live plugin MonoBehaviour, set at the start of Awake. Coroutine-based
        /// features run on it.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Every ConfigEntry below is null until Awake binds it, so nothing may read one before
        /// Awake has run. Bind returns the value stored in the config file, or the default passed
        /// to it when the file has none.
        /// </summary>
        internal static ConfigEntry<bool> UseTestServer;
        internal static ConfigEntry<string> TestServerHost;
        internal static ConfigEntry<bool> HardcodedPhotonVersionEnabled;
        internal static ConfigEntry<string> HardcodedPhotonVersion;

        internal static ConfigEntry<bool> PostRoundBanCheckEnabled;
        internal static ConfigEntry<bool> ExitCrashDiagnosticsEnabled;
        internal static ConfigEntry<bool> RoundTimeOverrideEnabled;
        internal static ConfigEntry<double> RoundTimeOverrideSeconds;
        internal static ConfigEntry<bool> AutomationEnabled;
        internal static ConfigEntry<string> AutomationScriptPath;
        internal static ConfigEntry<int> AutomationLoopCount;
        internal static ConfigEntry<float> AutomationSettleSeconds;
        internal static ConfigEntry<bool> AudioSuppressionEnabled;
        internal static ConfigEntry<bool> TelemetryEnabled;

        /// <summary>
        /// Runs once, when BepInEx creates the plugin, and sets up everything the patches and
        /// background features read.
        /// </summary>
        private void Awake() {
            // Instance and Logger are assigned before anything else, so code started later in
            // Awake can already use them.
            Instance = this;
            Logger = base.Logger;
            Logger.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} loaded - Awake() entered");

            ExitCrashDiagnosticsEnabled = Config.Bind("Diagnostics", "ExitCrashDiagnosticsEnabled", true,
                "When true, logs round-transition/leave-room breadcrumbs to ExitCrashDiagnostic.log (flushed per line) while chasing the abrupt-exit-after-a-round bug. See planning/release161.md §7.");
            // Crash logging is started before every other Bind call and before Harmony patching,
            // so breadcrumbs from the rest of startup and from the first patched calls reach the
            // file.
            if (ExitCrashDiagnosticsEnabled.Value) {
                Patches.CrashSafeLog.Init();
                Patches.UnityLogMirror.Install();
            }

            // The default of 45.0 is a double, the same type as the round-length fields in
            // GameData.Settings.
            RoundTimeOverrideEnabled = Config.Bind("Diagnostics", "RoundTimeOverrideEnabled", false,
                "When true, overrides round length to RoundTimeOverrideSeconds (normally ~7:30) for faster reproduction of the abrupt-exit-after-a-round bug (§7). Affects real gameplay for everyone in the room - off by default.");
            RoundTimeOverrideSeconds = Config.Bind("Diagnostics", "RoundTimeOverrideSeconds", 45.0,
                "Round length in seconds used when RoundTimeOverrideEnabled is true.");
            PostRoundBanCheckEnabled = Config.Bind("Diagnostics", "PostRoundBanCheckEnabled", true,
                "When true, checks whether the account has been hard-banned server-side at round-end and room-leave, force-quitting if so (§4). Default on; turn off only to isolate whether this feature is implicated in the still-unexplained silent exit on LeaveRoom() (§7 follow-up).");

            UseTestServer = Config.Bind("TestServer", "UseTestServer", false,
                "When true, redirects the game's server endpoint (GameData.settings.host) to TestServerHost instead of production. Flip back to false (or delete this line) to go back to normal.");
            TestServerHost = Config.Bind("TestServer", "TestServerHost", "http://test-server.example",
                "Host to use when UseTestServer is true. See planning/test-server.md.");

            HardcodedPhotonVersionEnabled = Config.Bind("PhotonVersion", "HardcodedPhotonVersionEnabled", true,
                "When true, forces the Photon room version (GameData.settings.photonVersion) to HardcodedPhotonVersion instead of the build's baked-in value, so this build can matchmake with players on the existing client (confirmed live 2026-09-18: real rooms use AppVersion \"160_1.80\", i.e. gameVersion \"160\" - the build's own baked-in asset value, \"AirWars3-137\", does not match and must not be used). On by default - this is required for cross-version interop, not just a test-only toggle.");
            HardcodedPhotonVersion = Config.Bind("PhotonVersion", "HardcodedPhotonVersion", "160",
                "Photon room version string to use when HardcodedPhotonVersionEnabled is true. Photon appends its own client SDK version automatically (e.g. this becomes \"160_1.80\" internally) - only set the game-version part here.");

            AutomationEnabled = Config.Bind("Automation", "AutomationEnabled", false,
                "When true, this build drives itself through a scripted sequence (guest login, create room, choose team, wait, leave room) on repeat, to gather crash data across many unattended iterations instead of one manual test at a time. NEVER enable this in a build given to a real tester/player. See AutomationRunner.cs.");
            AutomationScriptPath = Config.Bind("Automation", "AutomationScriptPath", "automation_script.txt",
                "Path (relative to this DLL's folder, or absolute) to the script file AutomationRunner reads when AutomationEnabled is true.");
            // This is a whole-script repeat count: with 20, the full script runs 20 times.
            AutomationLoopCount = Config.Bind("Automation", "AutomationLoopCount", 20,
                "How many times to repeat the whole script when AutomationEnabled is true.");
            // The value is in seconds of real time, so 2.5f means a 2.5-second pause after each
            // detected ready state.
            AutomationSettleSeconds = Config.Bind("Automation", "AutomationSettleSeconds", 2.5f,
                "Extra real-time pause after a screen's actual 'ready' state is detected, before automation acts on it - mimics the time a human takes to notice a new screen and click, rather than racing ahead the instant a condition flips.");
            AudioSuppressionEnabled = Config.Bind("Diagnostics", "AudioSuppressionEnabled", false,
                "When true, mutes/pauses the audio system globally and destroys every AudioSource on sight, to test §7's audio-corruption crash theory directly. Diagnostic only - off by default.");

            TelemetryEnabled = Config.Bind("Telemetry", "TelemetryEnabled", true,
                "When true, the client self-reports clock-ratio/movement/damage stats at round end (piggybacked on the existing ban-check ping) and beacons rolling FPS/ping as room custom properties every 5s (§1). Default on.");

            // A failure in PatchAll is logged and swallowed, so the Start*IfEnabled calls below
            // still run even when no patches were applied.
            try {
                // The Harmony id is the plugin GUID, so GetPatchedMethods below lists only the
                // methods this instance patched.
                var harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
                // This scans this assembly for Harmony patch classes and applies them. If one
                // patch throws, the patches applied before it stay in place, the rest are skipped,
                // and control lands in the catch below.
                harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

                // Listing every patched method gives a way to tell from the log whether a given
                // patch was actually applied.
                var patched = harmony.GetPatchedMethods().ToList();
                Logger.LogInfo($"Harmony patched {patched.Count} method(s):");
                foreach (var m in patched) {
                    // DeclaringType can be null for dynamically created methods, and the
                    // null-conditional keeps the loop from throwing in that case.
                    Logger.LogInfo($"  {m.DeclaringType?.FullName}.{m.Name}");
                }
            } catch (Exception e) {
                // The full exception text, including its stack trace, follows as a separate log
                // line.
                Logger.LogError("Harmony patching failed:");
                Logger.LogError(e.ToString());
            }

            // These start coroutines on this plugin's MonoBehaviour, so they must run after
            // Instance is set and after every ConfigEntry they read has been bound.
            Patches.AudioSuppressionPatch.StartIfEnabled();
            Patches.AutomationRunner.StartIfEnabled();
            Patches.TelemetryBeacon.StartIfEnabled();
        }
    }
}
