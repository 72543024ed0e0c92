// Stand-in for the ServerSync library (ConfigSync, SyncedConfigEntry): the server sends its synchronized
// entries to clients over ZRoutedRpc (to a peer when it joins, to everybody when a value changes); a client
// applies them and, while the server's lock is on, puts local edits (a set or a Reload) back to them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public class SyncedConfigEntry<T>
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public ConfigEntry<T> SourceConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public class ConfigSync
    {
        // The newest ConfigSync of each name answers its RPC, so a host may start the plug-in again.
        private static readonly Dictionary<string, ConfigSync> s_current = new Dictionary<string, ConfigSync>();
        private static readonly HashSet<string> s_registered = new HashSet<string>();
        private static ZRoutedRpc s_rpc;

        private readonly List<(ConfigEntryBase Entry, Func<bool> Synced)> m_entries = new List<(ConfigEntryBase, Func<bool>)>();
        private readonly Dictionary<ConfigEntryBase, string> m_serverValues = new Dictionary<ConfigEntryBase, string>();
        private bool m_serverLocked;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        static ConfigSync()
        {
            // ZRoutedRpc appears with ZNet.Awake, after the plug-in's Awake: register on the frame tick.
            UnityEngine.Frame.AddSystem(RegisterRpcs);
            ZNet.PeerConnected += peer =>
            {
                RegisterRpcs();
                foreach (ConfigSync sync in s_current.Values.ToList())
                    sync.Send(peer.m_uid);
            };
        }

        public ConfigSync(string name)
        {
            Name = name;
            s_current[name] = this;
        }

        public bool IsLocked { get; set; }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            m_entries.Add((configEntry, () => synced.SynchronizedConfig));
            configEntry.SettingChanged += (sender, args) => OnSettingChanged(configEntry, synced.SynchronizedConfig);
            return synced;
        }

        private static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            if (s_rpc != ZRoutedRpc.instance)
            {
                s_rpc = ZRoutedRpc.instance;
                s_registered.Clear();
            }
            foreach (string name in s_current.Keys.ToList())
                if (s_registered.Add(name))
                    s_rpc.Register<ZPackage>(name + " ConfigSync", (sender, package) => s_current[name].Receive(package));
        }

        private void OnSettingChanged(ConfigEntryBase entry, bool synced)
        {
            if (!synced || !ZNet.instance || s_current[Name] != this) return;
            if (ZNet.instance.IsServer())
                Send(ZRoutedRpc.Everybody);
            else if (m_serverLocked && m_serverValues.TryGetValue(entry, out string value) && entry.GetSerializedValue() != value)
                entry.SetSerializedValue(value);
        }

        // Package: minimum required version, locked, count, then section, key and value of each synced entry.
        private void Send(long target)
        {
            if (s_current[Name] != this || !ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            var synced = m_entries.Where(e => e.Synced()).Select(e => e.Entry).ToList();
            var package = new ZPackage();
            package.Write(MinimumRequiredVersion ?? "");
            package.Write(IsLocked);
            package.Write(synced.Count);
            foreach (ConfigEntryBase entry in synced)
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Name + " ConfigSync", package);
        }

        private void Receive(ZPackage package)
        {
            if (!ZNet.instance || ZNet.instance.IsServer()) return;
            string minimum = package.ReadString();
            if (Version.TryParse(minimum, out Version required) && Version.TryParse(CurrentVersion, out Version own) && own < required)
            {
                UnityEngine.Debug.LogWarning($"{DisplayName ?? Name} {CurrentVersion} is older than the server's minimum {minimum}; its settings are not applied.");
                return;
            }
            m_serverLocked = package.ReadBool();
            for (int n = package.ReadInt(); n > 0; n--)
            {
                string section = package.ReadString(), key = package.ReadString(), value = package.ReadString();
                ConfigEntryBase entry = m_entries.FirstOrDefault(e => e.Synced() && e.Entry.Definition.Section == section && e.Entry.Definition.Key == key).Entry;
                if (entry == null) continue;
                m_serverValues[entry] = value;
                entry.SetSerializedValue(value);
            }
        }
    }
}
