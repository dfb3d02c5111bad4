/*
 * Entry point loaded by BepInEx: on Awake it creates the config and import folders, binds three
 * settings, initializes RaidManager, applies every Harmony patch in this assembly and attaches the
 * UI component, and on destroy it removes those patches. RaidManager is initialized before any
 * patch is applied.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RaidMaster.Core;
using RaidMaster.UI;
using UnityEngine;

namespace RaidMaster
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.custom.raidmaster";
        public const string PluginName = "RaidMaster";
        public const string PluginVersion = "1.0.1";

        private Harmony _harmony;

        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        public static ConfigEntry<KeyCode> ToggleGuiKey { get; private set; }
        public static ConfigEntry<float> UiScale { get; private set; }
        public static ConfigEntry<bool> VerboseLogging { get; private set; }

        /// <summary>
        /// All mod files sit in a RaidMaster folder under the BepInEx config path, with raids.json
        /// and the import folder inside it.
        /// </summary>
        public static string ConfigDir    => Path.Combine(Paths.ConfigPath, PluginName);
        public static string RaidsJsonPath => Path.Combine(ConfigDir, "raids.json");
        public static string ImportDir     => Path.Combine(ConfigDir, "import");

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // CreateDirectory does nothing when the folder already exists, so this is safe on
            // every start.
            Directory.CreateDirectory(ConfigDir);
            Directory.CreateDirectory(ImportDir);

            // Bind returns the value saved in the config file when one exists and otherwise writes
            // and uses the given default.
            ToggleGuiKey = Config.Bind("1 - Interface", "ToggleGuiKey", KeyCode.F9,
                "Hotkey to open/close the RaidMaster Game Master GUI (Admins only).");
            UiScale = Config.Bind("1 - Interface", "UiScale", 1.25f,
                "GUI scale multiplier (0.8 to 2.2). Can also be adjusted live with the - / + buttons in the top bar.");
            VerboseLogging = Config.Bind("2 - Debug", "VerboseLogging", false,
                "Log detailed raid eligibility checks and spawn timing decisions.");

            RaidManager.Initialize();

            // The plugin GUID is the Harmony id, so UnpatchSelf in OnDestroy removes only the
            // patches made under this id.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            gameObject.AddComponent<RaidMasterUI>();
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded! Press {ToggleGuiKey.Value} in-game (Admin) to open the Game Master Director.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
