using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Establishes a binding transaction: automatic config writes are disabled before binding
    /// and enabled again when the transaction is disposed, which then saves the config
    /// exactly once.
    /// </summary>
    internal sealed class ConfigPersistence : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        private readonly bool _configExisted;
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        private ConfigPersistence(ConfigFile config, ManualLogSource log, string creatureName)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
            // Checked before any binding, so the created message reflects the file as it was when
            // the transaction began.
            _configExisted = System.IO.File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;
            // Autosave is off for the whole transaction, so binding entries does not write the
            // file each time. Dispose saves once.
            config.SaveOnConfigSet = false;
            // Numbered section headers of an older file are renamed before any entry is bound,
            // so the entries find their saved values.
            ConfigSectionNameMigration.TryMigrate(config, log, _creatureName);
        }

        internal static ConfigPersistence BeginBinding(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            return new ConfigPersistence(config, log, creatureName);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the config is saved at most once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Autosave is turned on whatever it was before. The warning below covers the case
            // where it had been off.
            _config.SaveOnConfigSet = true;

            if (!_autosaveWasEnabled)
            {
                _log?.LogWarning(
                    $"[{_creatureName}] Config autosave was disabled before binding. It has been " +
                    "enabled so changes made through config UIs persist.");
            }

            try
            {
                _config.Save();
            }
            catch (Exception exception)
            {
                _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {exception.Message}");
                // A failed save is logged, not rethrown, and skips the created message.
                return;
            }

            // Only a config file that did not exist before binding is reported as created.
            if (!_configExisted)
            {
                _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
            }
        }
    }
}
