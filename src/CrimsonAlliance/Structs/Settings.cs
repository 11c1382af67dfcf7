/*
 * Declares the mod's BepInEx configuration entries and fills them in InitConfig. InitConfig
 * creates the config directory, binds every entry with its section, key, default and description,
 * and reports whether the mod is enabled. Plugin.Instance must exist before InitConfig runs, since
 * every entry is bound through its Config.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.IO;

namespace CrimsonAlliance.Structs
{
    public readonly struct Settings
    {
        public static ConfigEntry<bool> ToggleMod { get; private set; }

        public static ConfigEntry<int> MaxAllianceSize { get; private set; }
        public static ConfigEntry<bool> FriendlyFireWorld { get; private set; }
        public static ConfigEntry<int> InviteExpiration { get; private set; }

        public static ConfigEntry<string> AllianceChatColor { get; private set; }

        public static ConfigEntry<bool> LockOperations { get; private set; }
        public static ConfigEntry<int> PreRaidBuffer;
        public static ConfigEntry<int> PostRaidBuffer;

        private static readonly List<string> directoryPaths = [Plugin.ConfigFiles];

        public static bool InitConfig()
        {
            foreach (string path in directoryPaths)
            {
                CreateDirectories(path);
            }
            ToggleMod = InitConfigEntry("General", "ToggleMod", true, "Enable or disable the mod.");

            FriendlyFireWorld = InitConfigEntry("Alliance", "FriendlyFire", true, "False to prevent damage between players in alliance outside of raids, true to allow.");
            MaxAllianceSize = InitConfigEntry("Alliance", "MaxAllianceSize", 2, "The maximum number of clans allowed in an alliance.");
            InviteExpiration = InitConfigEntry("Alliance", "InviteExpiration", 5, "The number of minutes before an invite expires.");
            AllianceChatColor = InitConfigEntry("Alliance", "ChatColor", "#e8515e", "The color of the alliance chat messages.");
            // Clamps after binding, so an expiration of 0 or less becomes 1 minute and invites are
            // not created already expired.
            if (InviteExpiration.Value < 1) InviteExpiration.Value = 1;

            LockOperations = InitConfigEntry("Alliance", "LockDuringRaidWindow", true, "Lock alliance operations during raid windows.");
            PreRaidBuffer = InitConfigEntry("Buffers", "PreRaidBufferMins", 30, "The number of minutes prior to the raid window to lock alliance operations.");
            PostRaidBuffer = InitConfigEntry("Buffers", "PostRaidBufferMins", 0, "The number of minutes past the raid window to lock alliance operations.");
            // Returns the enabled flag rather than a success flag; false only means ToggleMod is
            // off.
            return ToggleMod.Value;
        }

        private static ConfigEntry<T> InitConfigEntry<T>(string section, string key, T defaultValue, string description)
        {
            // Bind returns the entry already in the plugin's config, creating it with defaultValue
            // when the key is absent.
            ConfigEntry<T> configEntry = Plugin.Instance.Config.Bind(section, key, defaultValue, description);

            string configPath = Path.Combine(Paths.ConfigPath, "CrimsonAlliance.cfg");
            // When CrimsonAlliance.cfg exists in the BepInEx config folder, a second ConfigFile is
            // opened on it. Its value for the same section and key is copied into the returned
            // entry, so the on-disk value wins over the bound one.
            if (File.Exists(configPath))
            {
                ConfigFile configFile = new(configPath, true);
                configEntry.Value = configFile.Bind(section, key, defaultValue, description).Value;
            }
            return configEntry;
        }

        private static void CreateDirectories(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }
    }
}
