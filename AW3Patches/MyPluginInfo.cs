/*
 * Holds compile-time constants: the plugin's identity and version strings, and fixed game version
 * strings kept in a separate internal class.
 */
namespace AW3Patches
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "quadaria.airwars3.patches";
        public const string PLUGIN_NAME = "AirWars3 Security Patches";
        public const string PLUGIN_VERSION = "0.1.0";
    }

    internal static class VersionInfo
    {
        public const string HardcodedPcVersion = "161";
        public const string HardcodedDisplayVersion = "161";
        public const string HardcodedSubVersion = "20260918_1800";
    }
}
