// Stand-in for BepInEx.Configuration.ConfigDefinition (BepInEx): a setting's section and key.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidConfigChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            CheckInvalidConfigChars(section, nameof(section));
            CheckInvalidConfigChars(key, nameof(key));
            Key = key;
            Section = section;
        }

        public string Section { get; }
        public string Key { get; }

        private static void CheckInvalidConfigChars(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            if (value.Trim().Length != value.Length)
            {
                throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            }
            if (value.IndexOfAny(InvalidConfigChars) >= 0)
            {
                throw new ArgumentException(@"Cannot use any of the following characters in section and key names: = \n \t \ "" ' [ ]", name);
            }
        }

        public bool Equals(ConfigDefinition other)
        {
            if (other is null)
            {
                return false;
            }
            return string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Key != null ? Key.GetHashCode() : 0;
                return (hashCode * 397) ^ (Section != null ? Section.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => Equals(left, right);

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !Equals(left, right);

        public override string ToString() => Section + "." + Key;
    }
}
