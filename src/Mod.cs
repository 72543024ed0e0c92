/*
 * BepInEx plug-in entry point. On Awake it sets the static logger, builds the config through
 * CytenixConfig, locks ServerSync, starts a watcher on the config folder, and then applies the
 * Harmony patches. PatchAll picks up the attribute-marked patch classes in the assembly, and the
 * ChimeTrader patch classes are then applied one by one through their own class processors.
 * SyncedConfig binds a BepInEx entry and registers it with the shared ConfigSync, so the server's
 * value for that entry reaches clients.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System.IO;

namespace GalveNor
{
    [BepInPlugin(ModGuid, ModName, ModVer)]
    public class Mod : BaseUnityPlugin
    {
        public const string ModGuid = "GalveNor";
        const string AuthorName = "Brameza";
        const string ModName = "Cytenix";
        const string ModVer = "0.8.0";

        private Harmony _harmony;
        // Held for the plug-in's lifetime; an unreferenced watcher may be collected and stop raising events.
        private FileSystemWatcher _watcher;

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            CytenixConfig.SetupConfig(this);

            // With IsLocked set, ServerSync keeps a client's local edits to synced entries from
            // overriding the server's values.
            configSync.IsLocked = true;

            SetupWatcher();

            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            // Each class processor patches only the class it is given.
            _harmony.CreateClassProcessor(typeof(ChimeTrader.Trader_Start_Patch)).Patch();
            _harmony.CreateClassProcessor(typeof(ChimeTrader.Trader_Interact_Patch)).Patch();
            _harmony.CreateClassProcessor(typeof(ChimeTrader.StoreGui_Show_Patch)).Patch();
            _harmony.CreateClassProcessor(typeof(ChimeTrader.StoreGui_FillList_Patch)).Patch();
            _harmony.CreateClassProcessor(typeof(ChimeTrader.StoreGui_CanAfford_Patch)).Patch();
            _harmony.CreateClassProcessor(typeof(ChimeTrader.StoreGui_BuySelectedItem_Patch)).Patch();
            _harmony.CreateClassProcessor(typeof(ChimeTrader.StoreGui_UpdateBuyButton_Patch)).Patch();

            Logger.LogInfo("ChimeTrader Harmony hooks registered.");
        }

        private void SetupWatcher()
        {
            FileSystemWatcher watcher = new(BepInEx.Paths.ConfigPath);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            // Watcher events run through BepInEx's synchronizing object, so ReadConfigValues runs
            // there rather than on a watcher thread.
            watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }

        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // Only the server reloads from disk; clients get values via ServerSync. Skipped while
            // ZNet.instance is null, such as before a world loads.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !File.Exists(Config.ConfigFilePath)) return;

            Config.Reload();
        }

        /// <summary>
        /// CurrentVersion and MinimumRequiredVersion are equal and ModRequired is set, so
        /// ServerSync only accepts a peer that has this mod at this exact version.
        /// </summary>
        private readonly ConfigSync configSync = new(ModName) { DisplayName = ModName, CurrentVersion = ModVer, MinimumRequiredVersion = ModVer, ModRequired = true };

        public ConfigEntry<T> SyncedConfig<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> configEntry = Config.Bind(section, key, defaultValue, new ConfigDescription(description));

            SyncedConfigEntry<T> syncedConfigEntry = configSync.AddConfigEntry(configEntry);
            // Marks the entry as server-controlled, so the server's value replaces the client's
            // own.
            syncedConfigEntry.SynchronizedConfig = true;

            return configEntry;
        }
    }
}
