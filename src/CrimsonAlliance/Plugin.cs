/*
 * BepInEx entry point that connects the plugin to the game server. Load records the instance,
 * builds Settings, notes whether a plugin with GUID CrimsonLog is loaded, and stops early if
 * config setup fails. Otherwise it applies every Harmony patch in this assembly and registers the
 * chat commands. Database, AllianceService and ModTalkService are created only when VAMP raises
 * OnCoreLoaded, so their static properties stay null until then.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Metadata;
using Stunlock.Core;
using ProjectM.Network;
using VAMP;
using CrimsonAlliance.Systems;
using CrimsonAlliance.Services;
using VAMP.Utilities;
using CrimsonAlliance.Structs;
using ProjectM.Gameplay.Clan;
using ProjectM;
using Unity.Entities;
using System.IO;
using System.Collections.Generic;
using Unity.Collections;
using VAMP.Services;

namespace CrimsonAlliance
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("gg.deca.VampireCommandFramework", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("VAMP", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("CrimsonLog", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        private Harmony _harmony;


        internal static Plugin Instance { get; private set; }

        /// <summary>
        /// Folder for this plugin's config files, placed under BepInEx's config path and named
        /// after the plugin.
        /// </summary>
        public static readonly string ConfigFiles = Path.Combine(BepInEx.Paths.ConfigPath, MyPluginInfo.PLUGIN_NAME);

        public static bool UsingCL { get; private set; } = false;

        public static Settings Settings { get; private set; }
        public static Harmony Harmony => Instance._harmony;
        public static ManualLogSource LogInstance => Instance.Log;

        public static Database Database { get; internal set; }
        public static AllianceService AllianceService { get; internal set; }

        internal static ModTalkService ModTalkService { get; private set; }

        public override void Load()
        {
            Instance = this;
            Settings = new Settings();

            foreach (KeyValuePair<string, PluginInfo> plugin in IL2CPPChainloader.Instance.Plugins)
            {
                if (plugin.Value.Metadata.GUID.Equals("CrimsonLog"))
                {
                    UsingCL = true;
                }
            }

            // When InitConfig returns false, no patches, commands or OnCoreLoaded handler are set
            // up.
            if (!Settings.InitConfig())
            {
                return;
            }

            _harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly());

            VampireCommandFramework.CommandRegistry.RegisterAll();

            VAMP.Events.OnCoreLoaded += Loaded;
        }

        public void Loaded()
        {
            Database = new();

            AllianceService = new();
            ModTalkService = new();
            
            Plugin.LogInstance.LogInfo($"{MyPluginInfo.PLUGIN_NAME}[{MyPluginInfo.PLUGIN_VERSION}] loaded!");
        }

        public override bool Unload()
        {
            Config.Clear();
            // The null-conditional covers a Load that returned before any Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
            return true;
        }
    }
}
