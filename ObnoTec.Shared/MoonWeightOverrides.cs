using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObnoTec.Shared
{
    /// <summary>
    /// The MoonWeightOverrides config entry: comma-separated base moon weights such as
    /// "Experimentation:8,Offense:15" or "namespace:moon=12". 0 disables a moon; unlisted moons
    /// keep their authored weight. The text is read again on every Resolve, so config edits
    /// apply at once; each malformed entry is warned about once and otherwise ignored.
    /// </summary>
    internal sealed class MoonWeightOverrides
    {
        private readonly Func<string> _source;
        private readonly Action<string> _logWarning;
        private readonly string _creatureName;
        private readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);
        private string _parsedText;
        private List<Entry> _entries = new List<Entry>();

        private readonly struct Entry
        {
            internal Entry(string moon, int weight)
            {
                Moon = moon;
                Weight = weight;
            }

            internal string Moon { get; }
            internal int Weight { get; }
        }

        internal MoonWeightOverrides(Func<string> source, Action<string> logWarning, string creatureName)
        {
            _source = source;
            _logWarning = logWarning;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
        }

        /// <summary>
        /// The listed weight of the moon, or authoredWeight when the moon is not listed. The
        /// moon is looked up by its typed key ("namespace:moon"), then its key, its config name
        /// and its numberless planet name, ignoring letter case; among entries naming the moon
        /// the same way, the last one listed wins.
        /// </summary>
        internal int Resolve(string typedKey, string key, string configName, string numberlessPlanetName, int authoredWeight)
        {
            List<Entry> entries = Current();
            if (entries.Count == 0)
            {
                return authoredWeight;
            }

            foreach (string name in new[] { typedKey, key, configName, numberlessPlanetName })
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(entries[i].Moon, name.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return entries[i].Weight;
                    }
                }
            }

            return authoredWeight;
        }

        private List<Entry> Current()
        {
            string text;
            try
            {
                text = _source?.Invoke();
            }
            catch (Exception exception)
            {
                Warn("<source>", $"[{_creatureName}] MoonWeightOverrides could not be read ({exception.Message}); authored moon weights apply.");
                return new List<Entry>();
            }

            if (!string.Equals(text, _parsedText, StringComparison.Ordinal))
            {
                _entries = Parse(text);
                _parsedText = text;
            }

            return _entries;
        }

        private List<Entry> Parse(string text)
        {
            var entries = new List<Entry>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return entries;
            }

            foreach (string part in text.Split(','))
            {
                string token = part.Trim();
                if (token.Length == 0)
                {
                    continue;
                }

                // "namespace:moon=12" splits at '='; "Moon:8" at its last ':'.
                int separator = token.LastIndexOf('=');
                if (separator < 0)
                {
                    separator = token.LastIndexOf(':');
                }

                string moon = separator > 0 ? token.Substring(0, separator).Trim() : string.Empty;
                string weightText = separator >= 0 ? token.Substring(separator + 1).Trim() : string.Empty;
                if (moon.Length == 0
                    || !int.TryParse(weightText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight)
                    || weight < 0)
                {
                    Warn(token, $"[{_creatureName}] MoonWeightOverrides entry '{token}' is not 'Moon:weight' or 'namespace:moon=weight' with a weight of 0 or more; it is ignored.");
                    continue;
                }

                entries.Add(new Entry(moon, weight));
            }

            return entries;
        }

        private void Warn(string entry, string message)
        {
            if (_warned.Add(entry))
            {
                _logWarning?.Invoke(message);
            }
        }
    }
}
