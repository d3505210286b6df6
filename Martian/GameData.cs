/*
 * Reads the game's settings from a JSON file next to the game's assembly when this component
 * wakes, and exposes them through s.settings.
 */
using System;
using System.IO;
using UnityEngine;

namespace Martian
{
    /// <summary>
    /// Loads the game's settings from GameSettings.json, shipped beside the game's assembly.
    /// </summary>
    public class GameData : MonoBehaviour
    {
        public const string SettingsFileName = "GameSettings.json";

        public static GameData s;

        [Serializable]
        public class Settings
        {
            public string host;
            public string photonVersion;
            public double totalTimePerRound;
            public double editorTimePerRound;
            public string title;
            public int nicknameMaxChars;
        }

        /// <summary>
        /// Marked NonSerialized, so Unity neither shows nor saves this field; it is filled only at
        /// runtime.
        /// </summary>
        [NonSerialized] public Settings settings;

        /// <summary>
        /// JsonUtility fills Settings' public fields by matching JSON key names, and fields whose
        /// keys are missing keep their defaults. If the file is absent, File.ReadAllText throws, so
        /// Awake stops and settings stays null.
        /// </summary>
        public static Settings Load() => JsonUtility.FromJson<Settings>(File.ReadAllText(
            Path.Combine(Path.GetDirectoryName(typeof(GameData).Assembly.Location), SettingsFileName)));

        void Awake()
        {
            s = this;
            settings = Load();
        }
    }
}
