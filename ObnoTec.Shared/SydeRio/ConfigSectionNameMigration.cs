/*
 * Rewrites the config file on disk so that known numbered section headers lose their prefix, then
 * reloads the ConfigFile from the rewritten file. TryMigrate reads the file and passes the text to
 * RenameSectionHeaders. Only when at least one header changed does it pick an unused backup name,
 * copy the file there, write the new text and reload. If any step throws, it tries to copy the
 * backup back over the config and reports which recovery happened. It returns true only after a
 * completed rewrite.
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
    // Renames numbered section headers such as "99 - Diagnostics" to their
    // bare names, keeping a backup of the previous config file.
    internal static class ConfigSectionNameMigration
    {
        /// <summary>
        /// Maps each numbered header to its bare name. The keys match the alternatives in the regex
        /// below, and the lookup in RenameSectionHeaders leaves any header without a key unchanged.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> SectionNames =
            new Dictionary<string, string>(StringComparer.Ordinal)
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
                ["99 - Diagnostics"] = "Diagnostics",
            };

        /// <summary>
        /// Multiline makes ^ and $ match per line, and $ matches before \n, so the optional \r is
        /// captured and written back to keep CRLF endings. Only a header alone on its line, with
        /// optional spaces or tabs around it, matches.
        /// </summary>
        private static readonly Regex NumberedSectionHeader = new Regex(
            @"^(?<leading>[ \t]*)\[(?<section>00 - General|10 - Spawning|20 - Core Stats|20 - Video|30 - Detection|30 - Encounter Pacing|30 - Encounter Rules|40 - Movement|50 - Combat|60 - Abilities|60 - Presentation|60 - Audio|70 - Audio and Presentation|99 - Diagnostics)\](?<trailing>[ \t]*)(?<carriage>\r?)$",
            RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.Compiled);

        internal static bool TryMigrate(
            ConfigFile config,
            ManualLogSource log,
            string creatureName)
        {
            string configPath = config.ConfigFilePath;
            if (!File.Exists(configPath))
            {
                return false;
            }

            string backupPath = null;
            try
            {
                string original = File.ReadAllText(configPath);
                string migrated = RenameSectionHeaders(
                    original,
                    out int replacementCount);
                // Unchanged text returns before any backup is made, so an already migrated config
                // creates no extra files.
                if (replacementCount == 0)
                {
                    return false;
                }

                backupPath = GetBackupPath(configPath);
                // overwrite: false together with the unused name from GetBackupPath keeps earlier
                // backups intact.
                File.Copy(configPath, backupPath, overwrite: false);
                File.WriteAllText(
                    configPath,
                    migrated,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                config.Reload();

                log?.LogInfo(
                    $"[{creatureName}] Removed numeric prefixes from {replacementCount} config section header(s). " +
                    $"The previous config is backed up at '{backupPath}'.");
                return true;
            }
            catch (Exception exception)
            {
                string recovery = "The original config was not modified.";
                // backupPath is set only after GetBackupPath returns, and the restore runs only
                // when that file exists. A failure while reading or renaming therefore skips the
                // restore and keeps the default message.
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Copy(backupPath, configPath, overwrite: true);
                        config.Reload();
                        recovery = "The original config was restored from its backup.";
                    }
                    catch (Exception restoreException)
                    {
                        recovery =
                            $"Automatic restore also failed ({restoreException.Message}). " +
                            $"Restore '{backupPath}' manually before editing the config.";
                    }
                }

                log?.LogWarning(
                    $"[{creatureName}] Could not remove numeric config section prefixes: {exception.Message} {recovery}");
                return false;
            }
        }

        internal static string RenameSectionHeaders(string text, out int replacementCount)
        {
            int count = 0;
            string migrated = NumberedSectionHeader.Replace(
                text,
                match =>
                {
                    string currentName = match.Groups["section"].Value;
                    if (!SectionNames.TryGetValue(currentName, out string bareName))
                    {
                        return match.Value;
                    }

                    // Counted only for real renames, so replacementCount tells TryMigrate whether
                    // the file needs rewriting.
                    count++;
                    return
                        $"{match.Groups["leading"].Value}[{bareName}]" +
                        $"{match.Groups["trailing"].Value}{match.Groups["carriage"].Value}";
                });
            replacementCount = count;
            return migrated;
        }

        private static string GetBackupPath(string configPath)
        {
            string backupPath = configPath + ".pre-section-names.bak";
            // Tries numbered names until one is free. If "x.cfg.pre-section-names.bak" is taken,
            // the next try is "x.cfg.pre-section-names.1.bak", then ".2.bak".
            for (int index = 1; File.Exists(backupPath); index++)
            {
                backupPath = $"{configPath}.pre-section-names.{index}.bak";
            }

            return backupPath;
        }
    }
}
