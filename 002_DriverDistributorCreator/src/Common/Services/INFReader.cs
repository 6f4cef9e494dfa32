using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Reads INF files: [Version] DriverVer, the [Manufacturer] models sections and the %keys% of
    /// [Strings]. Comments (";") and line continuations are not used by printer INFs and are
    /// handled only as far as comments go.
    /// </summary>
    public class INFReader : IINFReader
    {
        /// <summary>
        /// The "DriverName" string of the INF, else the provider string, else the file name.
        /// </summary>
        public string GetName(string infLocation)
        {
            // Each public method rereads and reparses the whole file.
            var sections = ReadSections(infLocation);
            var strings = GetStrings(sections);

            // The [Strings] lookup ignores case, so "drivername" matches as well.
            if (strings.TryGetValue("DriverName", out string name))
            {
                return name;
            }

            var provider = GetValue(sections, "Version", "Provider");
            if (!string.IsNullOrEmpty(provider))
            {
                // A provider such as "%Mfg%" is replaced by its [Strings] value; an unknown key
                // keeps the percent signs.
                return ResolveString(provider, strings);
            }

            return Path.GetFileNameWithoutExtension(infLocation);
        }

        /// <summary>
        /// The version part of "DriverVer = date,version".
        /// </summary>
        public string GetVersion(string infLocation)
        {
            var driverVer = GetValue(ReadSections(infLocation), "Version", "DriverVer") ?? string.Empty;
            var parts = driverVer.Split(',');
            return parts.Length > 1 ? parts[1].Trim() : string.Empty;
        }

        /// <summary>
        /// Each line "model = install section, hardware id" of every models section that
        /// [Manufacturer] names, with its decorations (e.g. "Models.NTamd64").
        /// </summary>
        public IEnumerable<INFModel> GetModels(string infLocation, bool includeDuplicates)
        {
            var sections = ReadSections(infLocation);
            var strings = GetStrings(sections);
            var models = new List<INFModel>();

            if (!sections.TryGetValue("Manufacturer", out var manufacturers))
            {
                return models;
            }

            foreach (var manufacturer in manufacturers)
            {
                // A [Manufacturer] line without "=" uses the whole line as its value.
                var value = manufacturer.Value ?? manufacturer.Key;
                var names = value.Split(',').Select(s => s.Trim()).ToList();
                var modelsSection = names[0];
                var sectionNames = new List<string> { modelsSection };
                // Example: "%Mfg% = Models,NTamd64" yields the sections "Models" and
                // "Models.NTamd64"; sections that do not exist are skipped.
                sectionNames.AddRange(names.Skip(1).Select(d => modelsSection + "." + d));

                foreach (var sectionName in sectionNames)
                {
                    if (!sections.TryGetValue(sectionName, out var lines)) continue;

                    // Model lines without "=" carry no install section and are skipped.
                    foreach (var line in lines.Where(l => l.Value != null))
                    {
                        var model = new INFModel
                        {
                            Name = ResolveString(line.Key, strings),
                            InstallSection = line.Value.Split(',')[0].Trim()
                        };
                        // Duplicates compare resolved names ignoring case, and the first one found
                        // wins.
                        if (includeDuplicates || !models.Any(m => m.Name.Equals(model.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            models.Add(model);
                        }
                    }
                }
            }

            return models;
        }

        private static string GetValue(Dictionary<string, List<KeyValuePair<string, string>>> sections, string section, string key)
        {
            if (!sections.TryGetValue(section, out var lines)) return null;
            // A missing key gives the default pair, whose Value is null; when a key repeats, the
            // first match wins.
            return lines.FirstOrDefault(l => l.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private static Dictionary<string, string> GetStrings(Dictionary<string, List<KeyValuePair<string, string>>> sections)
        {
            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (sections.TryGetValue("Strings", out var lines))
            {
                foreach (var line in lines.Where(l => l.Value != null))
                {
                    // A key repeated in [Strings] keeps its last value.
                    strings[line.Key] = Unquote(line.Value);
                }
            }
            return strings;
        }

        /// <summary>
        /// Replaces a "%key%" token by its [Strings] value; other text is only unquoted.
        /// </summary>
        private static string ResolveString(string text, Dictionary<string, string> strings)
        {
            text = Unquote(text.Trim());
            // Requiring a length above 1 keeps a lone "%" from counting as an empty token.
            if (text.Length > 1 && text.StartsWith("%") && text.EndsWith("%")
                && strings.TryGetValue(text.Trim('%'), out string value))
            {
                return value;
            }
            return text;
        }

        private static string Unquote(string text)
        {
            text = text.Trim();
            // Only one pair of outer quotes is removed.
            return text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2) : text;
        }

        /// <summary>
        /// Section name (case-insensitive) to its lines in order; a line without "=" has a null
        /// value. Sections that appear twice are merged.
        /// </summary>
        private static Dictionary<string, List<KeyValuePair<string, string>>> ReadSections(string infLocation)
        {
            var sections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, string>> current = null;

            foreach (var rawLine in File.ReadLines(infLocation))
            {
                var line = StripComment(rawLine).Trim();
                if (line.Length == 0) continue;

                // A header may appear again later; its lines are appended to the earlier list.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new List<KeyValuePair<string, string>>();
                        sections.Add(name, current);
                    }
                    continue;
                }

                // Lines before the first header belong to no section and are dropped.
                if (current == null) continue;

                // Only the first "=" outside quotes splits key from value; any later ones stay in
                // the value.
                var equals = IndexOutsideQuotes(line, '=');
                current.Add(equals < 0
                    ? new KeyValuePair<string, string>(line, null)
                    : new KeyValuePair<string, string>(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
            }

            return sections;
        }

        private static string StripComment(string line)
        {
            var semicolon = IndexOutsideQuotes(line, ';');
            return semicolon < 0 ? line : line.Substring(0, semicolon);
        }

        private static int IndexOutsideQuotes(string line, char c)
        {
            var inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                // Each quote toggles the state, so ";" or "=" inside "..." is not matched.
                if (line[i] == '"') inQuotes = !inQuotes;
                else if (line[i] == c && !inQuotes) return i;
            }
            return -1;
        }
    }
}
