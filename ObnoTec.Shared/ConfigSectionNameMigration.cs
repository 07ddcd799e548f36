/*
 * Renames numbered section headers in an existing config file to their unnumbered forms.
 * TryMigrate reads the whole file and passes the text to RenameSectionHeaders. That method changes
 * only whole-line headers whose name is in the fixed table. When at least one header changed,
 * TryMigrate copies the file to a backup name no other file uses, writes the new text and reloads
 * the ConfigFile. Any exception is caught and logged, and if a backup already exists it is copied
 * back over the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared
{
    /// <summary>
    /// One-time migration for configs written before section headers dropped their numeric
    /// prefixes: renames exactly the known stock headers in place after copying the original
    /// aside.
    /// </summary>
    internal static class ConfigSectionNameMigration
    {
        internal static bool TryMigrate(ConfigFile config, ManualLogSource log, string creatureName)
        {
            var path = config.ConfigFilePath;
            if (!File.Exists(path))
            {
                return false;
            }

            // Stays null until a backup name is chosen, so the catch block can tell a failure
            // before anything was copied from one after it.
            string backupPath = null;
            try
            {
                var original = File.ReadAllText(path);
                var renamed = RenameSectionHeaders(original, out var replacementCount);
                // A file with no matching headers gets no backup and no write, so running this
                // again on a migrated file does nothing.
                if (replacementCount == 0)
                {
                    return false;
                }

                backupPath = GetBackupPath(path);
                // Never overwrites a file; GetBackupPath has already chosen a name that does not
                // exist, so earlier backups are kept.
                File.Copy(path, backupPath, overwrite: false);
                File.WriteAllText(path, renamed, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // Reloading makes the in-memory ConfigFile read the renamed sections before any
                // entry is bound against it.
                config.Reload();
                log?.LogInfo(
                    $"[{creatureName}] Removed numeric prefixes from {replacementCount} config section header(s). " +
                    $"The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception exception)
            {
                var restore = "The original config was not modified.";
                // If the copy itself threw, the backup usually does not exist, and the message
                // still says the original was not modified.
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Copy(backupPath, path, overwrite: true);
                        config.Reload();
                        restore = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreException)
                    {
                        restore = $"Automatic restore also failed ({restoreException.Message}). " +
                                  $"Restore '{backupPath}' manually before editing the config.";
                    }
                }

                log?.LogWarning($"[{creatureName}] Could not remove numeric config section prefixes: " +
                                $"{exception.Message} {restore}");
                return false;
            }
        }

        internal static string RenameSectionHeaders(string text, out int replacementCount)
        {
            var count = 0;
            var renamed = NumberedSectionHeader.Replace(text, match =>
            {
                var oldName = match.Groups["section"].Value;
                if (!SectionNames.TryGetValue(oldName, out var newName))
                {
                    return match.Value;
                }

                count++;
                // Leading and trailing spaces or tabs and any carriage return are written back, so
                // "  [10 - Spawning]\r" becomes "  [Spawning]\r" and CRLF line endings survive.
                return $"{match.Groups["leading"].Value}[{newName}]{match.Groups["trailing"].Value}{match.Groups["carriage"].Value}";
            });

            replacementCount = count;
            return renamed;
        }

        private static string GetBackupPath(string configPath)
        {
            var path = configPath + ".pre-section-names.bak";
            // With "x.cfg.pre-section-names.bak" taken, the next names tried are
            // "x.cfg.pre-section-names.1.bak", then ".2.bak", and so on.
            for (var collision = 1; File.Exists(path); collision++)
            {
                path = configPath + $".pre-section-names.{collision}.bak";
            }

            return path;
        }

        private static readonly IReadOnlyDictionary<string, string> SectionNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["00 - General"] = "General",
            ["10 - Spawning"] = "Spawning",
            ["20 - Core Stats"] = "Core Stats",
            ["20 - Video"] = "Video",
            ["30 - Detection"] = "Detection",
            ["30 - Encounter Pacing"] = "Encounter Pacing",
            ["30 - Encounter Rules"] = "Encounter Rules",
            ["40 - Movement"] = "Movement",
            ["50 - Combat"] = "Combat",
            ["60 - Abilities"] = "Abilities",
            ["60 - Presentation"] = "Presentation",
            ["60 - Audio"] = "Audio",
            ["70 - Audio and Presentation"] = "Audio and Presentation",
            ["99 - Diagnostics"] = "Diagnostics"
        };

        /// <summary>
        /// Multiline lets ^ and $ match at each line, and $ matches just before "\n", so a CRLF
        /// line's "\r" is captured in its own group instead of blocking the match.
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new Regex(
            @"^(?<leading>[ \t]*)\[(?<section>00 - General|10 - Spawning|20 - Core Stats|20 - Video|30 - Detection|30 - Encounter Pacing|30 - Encounter Rules|40 - Movement|50 - Combat|60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation|99 - Diagnostics)\](?<trailing>[ \t]*)(?<carriage>\r?)$",
            RegexOptions.Multiline
            | RegexOptions.Compiled
            | RegexOptions.CultureInvariant);
    }
}
