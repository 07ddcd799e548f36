/*
 * Captures the config's state once at construction and acts on it once at disposal. Whether the
 * file existed and whether autosave was on are both read before autosave is switched off, so later
 * binding cannot change either snapshot. Dispose turns autosave on whatever that snapshot says,
 * saves once, and logs the creation message only after a successful save.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    // Turns autosave off while the config entries are bound, then on
    // disposal turns autosave on, saves once, and reports when the config
    // file was newly created.
    internal sealed class ConfigPersistence : IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _creatureName;
        private readonly bool _configExisted;
        private readonly bool _autosaveWasEnabled;
        private bool _disposed;

        private ConfigPersistence(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log;
            // A null, empty or whitespace name becomes "Creature", so log prefixes never come out
            // blank.
            _creatureName = string.IsNullOrWhiteSpace(creatureName)
                ? "Creature"
                : creatureName;
            // Read before any save happens, because the Save in Dispose would create the file and
            // make it look as if it already existed.
            _configExisted = File.Exists(config.ConfigFilePath);
            _autosaveWasEnabled = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
        }

        // Construct immediately before creating defaults, then dispose in a
        // finally block after migration and any first-run save.
        internal static ConfigPersistence BeginBinding(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            return new ConfigPersistence(config, log, creatureName);
        }

        public void Dispose()
        {
            // Repeated disposal does nothing, so a double Dispose saves and logs only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _config.SaveOnConfigSet = true;

            if (!_autosaveWasEnabled)
            {
                _log?.LogWarning(
                    $"[{_creatureName}] Config autosave was disabled before binding. It has been enabled so changes made through config UIs persist.");
            }

            try
            {
                _config.Save();
            }
            catch (Exception exception)
            {
                _log?.LogError(
                    $"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {exception.Message}");
                // After a failed save the creation message is skipped, because the file may not
                // have been written.
                return;
            }

            if (!_configExisted)
            {
                _log?.LogInfo(
                    $"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
            }
        }
    }
}
