/*
 * Holds the launcher's user-facing texts, looked up by key. Load reads the embedded strings.vi.json
 * (a flat JSON object of key → text); Get fills the {name} slots of a text from its arguments and
 * {brand} with the brand's name. A key that the table lacks comes back as the key itself, so a
 * missing text shows up plainly instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolvoVel
{
    public sealed class Strings
    {
        /// <summary>Tên tệp chuỗi nhúng trong bản build.</summary>
        private const string FileName = "strings.vi.json";

        private static readonly Regex Slot = new Regex(@"\{([A-Za-z0-9_]+)\}", RegexOptions.CultureInvariant);

        private readonly IDictionary<string, string> _table;
        private readonly string _brandName;

        public Strings(IDictionary<string, string> table, string brandName)
        {
            _table = table;
            _brandName = brandName;
        }

        /// <summary>
        /// Texts from the embedded strings file; a missing or broken file gives an empty table, so
        /// every key then shows as itself.
        /// </summary>
        public static Strings Load(Brand brand)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            string? json = EmbeddedFiles.ReadText(FileName);
            if (json != null)
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (parsed != null) table = new Dictionary<string, string>(parsed, StringComparer.Ordinal);
                }
                catch (JsonException ex) { LauncherLog.Error("đọc " + FileName, ex); }
            }
            return new Strings(table, brand.DisplayName);
        }

        /// <summary>
        /// The text of <paramref name="key"/> with each {name} slot replaced by the argument of that
        /// name and {brand} by the brand name; numbers are written in the invariant culture. A slot
        /// with no matching argument is left as it is.
        /// </summary>
        public string Get(string key, params (string Name, object Value)[] args)
        {
            if (!_table.TryGetValue(key, out var text) || text == null) return key;
            return Slot.Replace(text, m =>
            {
                string name = m.Groups[1].Value;
                foreach (var (argName, value) in args)
                    if (argName == name) return Format(value);
                return name == "brand" ? _brandName : m.Value;
            });
        }

        private static string Format(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }
}
