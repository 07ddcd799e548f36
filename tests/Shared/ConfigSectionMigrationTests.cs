/*
 * Each test writes config text into its own temporary folder, which the constructor creates and
 * Dispose deletes. It then either binds entries through ConfigPersistence.BeginBinding or calls
 * ConfigSectionNameMigration directly. The assertions compare the resulting file text, the
 * returned flag or rename count, and which backup files exist.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using ObnoTec.Shared;
using Xunit;

namespace ObnoTec.Tests.Shared
{
    // A config written with numbered section headers ("40 - Movement") keeps its values when the
    // plug-in binds its entries under the bare names.
    public class ConfigSectionMigrationTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives every test instance its own folder, so files never collide between
        /// tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "obnotec-migration-" + Guid.NewGuid().ToString("N"));

        public ConfigSectionMigrationTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, recursive: true);
        }

        [Fact]
        public void BindingAnOlderFileRenamesItsSectionsAndKeepsItsValues()
        {
            string path = Path.Combine(_folder, "older.cfg");
            // A file that uses the numbered headers [40 - Movement] and [99 - Diagnostics], with
            // stored values 7.5 and true.
            string original = "[40 - Movement]\n\n## How fast it walks.\nSpeed = 7.5\n\n[99 - Diagnostics]\n\nVerbose = true\n";
            File.WriteAllText(path, original);
            var config = new ConfigFile(path, false);

            float speed;
            bool verbose;
            // Entries bound under the bare section names inside this scope still read the values
            // that were stored under the numbered headers.
            using (ConfigPersistence.BeginBinding(config, null, "Test"))
            {
                speed = config.Bind("Movement", "Speed", 1f, "How fast it walks.").Value;
                verbose = config.Bind("Diagnostics", "Verbose", false, "More log lines.").Value;
            }

            Assert.Equal(7.5f, speed);
            Assert.True(verbose);
            string saved = File.ReadAllText(path);
            Assert.Contains("[Movement]", saved);
            Assert.DoesNotContain("[40 - Movement]", saved);
            // The backup holds the file exactly as it was before the rename.
            Assert.Equal(original, File.ReadAllText(path + ".pre-section-names.bak"));
        }

        [Fact]
        public void AFileWithoutNumberedHeadersIsLeftAloneAndNotBackedUp()
        {
            string path = Path.Combine(_folder, "current.cfg");
            File.WriteAllText(path, "[Movement]\n\nSpeed = 3\n");
            var config = new ConfigFile(path, false);

            // With no numbered headers, TryMigrate returns false, the text stays byte for byte the
            // same, and no .bak file appears.
            Assert.False(ConfigSectionNameMigration.TryMigrate(config, null, "Test"));
            Assert.Equal("[Movement]\n\nSpeed = 3\n", File.ReadAllText(path));
            Assert.Empty(Directory.GetFiles(_folder, "*.bak"));
        }

        [Fact]
        public void AnEarlierBackupIsNeverOverwritten()
        {
            string path = Path.Combine(_folder, "again.cfg");
            File.WriteAllText(path + ".pre-section-names.bak", "first backup");
            File.WriteAllText(path, "[50 - Combat]\n\nDamage = 40\n");
            var config = new ConfigFile(path, false);

            // A backup already exists, so the new copy of the pre-migration text goes to the next
            // free name, .1.bak.
            Assert.True(ConfigSectionNameMigration.TryMigrate(config, null, "Test"));

            Assert.Equal("first backup", File.ReadAllText(path + ".pre-section-names.bak"));
            Assert.Equal("[50 - Combat]\n\nDamage = 40\n", File.ReadAllText(path + ".pre-section-names.1.bak"));
        }

        [Theory]
        // Only the known stock headers are renamed; surrounding blanks and a CRLF ending stay.
        [InlineData("  [60 - Audio] \r\nVolume = 1\r\n", "  [Audio] \r\nVolume = 1\r\n", 1)]
        [InlineData("[45 - Custom]\nA = 1\n", "[45 - Custom]\nA = 1\n", 0)]
        // A header must be the whole line.
        [InlineData("Note = [40 - Movement]\n", "Note = [40 - Movement]\n", 0)]
        public void OnlyWholeLineStockHeadersAreRenamed(string text, string expected, int count)
        {
            // Returns the rewritten text and reports how many headers were renamed through the out
            // parameter. [45 - Custom] is not a known stock header, so it stays and the count is
            // 0.
            string renamed = ConfigSectionNameMigration.RenameSectionHeaders(text, out int replaced);

            Assert.Equal(expected, renamed);
            Assert.Equal(count, replaced);
        }
    }
}
