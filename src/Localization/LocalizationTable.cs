using System.Globalization;
namespace MelsaNo.Localization;

/// <summary>
/// Parses and resolves the game's localisation table (strings.csv).
/// One column per language, empty cells fall back to English.
/// </summary>
public sealed class LocalizationTable
{
    /// <summary>
    /// English is the last resort in both Resolve and Get.
    /// </summary>
    public const string FallbackLanguage = "en";

    /// <summary>Languages the table can be resolved to.</summary>
    public static readonly string[] Languages = ["en", "nl", "de", "fr", "es", "ja", "ko"];

    /// <summary>Codes that are not taken over from the system language.</summary>
    public static readonly string[] Pending = [];

    /// <summary>
    /// With Pending empty, this is always false.
    /// </summary>
    public static bool IsPending(string language) => Array.IndexOf(Pending, language) >= 0;
    private readonly Dictionary<string, Dictionary<string, string>> _texts = [];

    /// <summary>
    /// The native name of a language, or the code itself when unknown.
    /// </summary>
    public static string NativeName(string language)
    {
        switch (language)
        {
            case "nl": return "Nederlands";
            case FallbackLanguage: return "English";
            case "de": return "Deutsch";
            case "fr": return "Français";
            case "es": return "Español";
            case "ja": return "日本語";
            case "ko": return "한국어";
            default: return language;
        }
    }

    /// <summary>
    /// The language the player asked for; failing that, the system
    /// language; failing that, English.
    /// </summary>
    public static string Resolve(string preferred, string systemLanguage)
    {
        if (IsSupported(preferred)) return preferred;
        // A pending language is still used when the player picks it explicitly. It is only refused
        // when it comes from the system.
        return IsSupported(systemLanguage) && !IsPending(systemLanguage) ? systemLanguage : FallbackLanguage;
    }

    public static bool IsSupported(string language) => language != null && Array.IndexOf(Languages, language) >= 0;

    public IEnumerable<string> Keys => _texts.Keys;
    public bool Has(string key) => _texts.ContainsKey(key);

    public static LocalizationTable Parse(string csv)
    {
        LocalizationTable table = new();
        List<List<string>> rows = ParseCsv(csv);
        // The first cell must be exactly "key", with no trimming. ParseCsv has already dropped a
        // leading BOM.
        if (rows.Count == 0 || rows[0].Count == 0 || rows[0][0] != "key")
            throw new FormatException("strings.csv must start with a header row: key,nl,en,...");
        List<string> header = rows[0];
        for (int r = 1; r < rows.Count; r++)
        {
            List<string> cells = rows[r];
            string key = cells[0].Trim();
            // Comment and blank rows are skipped before the column check, so they may have any
            // number of cells.
            if (key.Length == 0 || key.StartsWith("#")) continue;
            // Every data row must match the header width, which catches an unquoted comma in a
            // text.
            if (cells.Count != header.Count)
                throw new FormatException($"Key '{key}' has {cells.Count} columns, expected {header.Count} (unquoted comma?)");
            if (table._texts.ContainsKey(key)) throw new FormatException("Duplicate key '" + key + "' in strings.csv");
            Dictionary<string, string> entry = [];
            for (int c = 1; c < header.Count && c < cells.Count; c++)
                if (cells[c].Length > 0) entry[header[c].Trim()] = cells[c];
            table._texts[key] = entry;
        }
        return table;
    }

    /// <summary>
    /// Text for a key in a language, falling back to English, then to the
    /// key itself.  Format arguments are optional and formatted with the
    /// invariant culture.
    /// </summary>
    public string Get(string language, string key, params object[] args)
    {
        string raw = null;
        if (_texts.TryGetValue(key, out Dictionary<string, string> entry))
        {
            // A language with no column at all falls back the same way.
            if (!entry.TryGetValue(language, out raw))
                entry.TryGetValue(FallbackLanguage, out raw);
        }
        // A missing key shows the key itself.
        raw = raw ?? key;
        // Braces are only interpreted when arguments are given. Otherwise the text is returned
        // untouched.
        return args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, raw, args) : raw;
    }

    /// <summary>
    /// Text for a key in this column, no fallback.
    /// Null when the column is empty — the caller chooses what to show.
    /// </summary>
    public string GetExact(string language, string key)
    {
        return _texts.TryGetValue(key, out Dictionary<string, string> entry) && entry.TryGetValue(language, out string raw)
            ? raw
            : null;
    }

    private static List<List<string>> ParseCsv(string csv)
    {
        List<List<string>> rows = [];
        List<string> cells = [];
        System.Text.StringBuilder cell = new();
        bool quoted = false;
        // A leading BOM is skipped so it cannot become part of the "key" header cell.
        int start = csv.Length > 0 && csv[0] == '\uFEFF' ? 1 : 0;
        for (int i = start; i < csv.Length; i++)
        {
            char ch = csv[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote stands for one literal quote.
                if (ch == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\n' || ch == '\r')
            {
                // CRLF counts as one line break, and a lone CR or LF also ends a row. A blank line
                // yields a one-empty-cell row that Parse skips.
                if (ch == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                cells.Add(cell.ToString()); cell.Clear();
                rows.Add(cells);
                cells = [];
            }
            else cell.Append(ch);
        }
        // Keeps a last row that has no trailing newline, while a trailing newline adds no empty
        // row.
        if (cell.Length > 0 || cells.Count > 0) { cells.Add(cell.ToString()); rows.Add(cells); }
        return rows;
    }
}
