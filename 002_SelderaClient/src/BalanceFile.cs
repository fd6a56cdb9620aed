using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Seldera.Client;

/// <summary>
/// Textual JSON editing: regex the balance.json authored source
/// rather than re-serialise it (the file the panel writes IS the
/// file the build reads). Comments and the rest of the file are
/// untouched; only each key's own value is replaced, in place.
/// </summary>
public static class BalanceFile
{
    /// <summary>
    /// Replace the `: <number>` after a top-level `key` (or, for a
    /// "sizes.X.Y" key, after key Y inside the `"X": {...}` object).
    /// Numbers are written with up to three decimals — enough for the
    /// authored balance (4.9, -3.2, 0.745) without float noise; exact
    /// integers stay integral. Returns false if the key isn't found —
    /// caller treats that as a refuse-with-reason, never a guess.
    /// </summary>
    public static bool SetNumber(ref string text, string key, double value)
    {
        // Values within 1e-9 of an integer print without decimals, otherwise up to three decimals:
        // 3.0000000001 gives "3", 0.7456 gives "0.746".
        string s = value.ToString(
            System.Math.Abs(value - System.Math.Round(value)) < 1e-9 ? "0" : "0.###",
            CultureInfo.InvariantCulture);
        int start = 0, end = text.Length;
        string bare = key;
        if (key.StartsWith("sizes."))
        {
            var p = key.Split('.');
            int si = text.IndexOf("\"sizes\"", System.StringComparison.Ordinal);
            if (si < 0) return false;
            // The object body cannot contain '}', so only a flat object matches; the search begins
            // at "sizes", so the first "X" object after it is used.
            var sizeMatch = new Regex("\"" + p[1] + "\"\\s*:\\s*\\{[^}]*\\}").Match(text, si);
            if (!sizeMatch.Success) return false;
            start = sizeMatch.Index;
            end = sizeMatch.Index + sizeMatch.Length;
            bare = p[2];
        }
        var pat = new Regex("(\"" + bare + "\"\\s*:\\s*)-?[0-9]+(\\.[0-9]+)?([eE][-+]?[0-9]+)?");
        // Cutting the text at end and starting the scan at start confines matches to the size
        // object, and requiring exactly one hit refuses ambiguous keys rather than editing the
        // first.
        MatchCollection hits = pat.Matches(text.Substring(0, end), start);
        if (hits.Count != 1) return false;
        var m = hits[0];
        // Group 1 carries the key, colon and original spacing back in, so only the number changes.
        text = text[..m.Index] + m.Groups[1].Value + s + text[(m.Index + m.Length)..];
        return true;
    }

    public static bool SetNumbers(ref string text, string key, System.Collections.Generic.IEnumerable<double> values)
    {
        // The whole bracketed list is replaced as one unit, whatever its length.
        var m = new Regex("(\"" + key + "\"\\s*:\\s*)\\[[^\\]]*\\]").Matches(text);
        if (m.Count != 1) return false;
        // An empty sequence writes "[]".
        string arr = "[" + string.Join(", ", values.Select(v => v.ToString(
            System.Math.Abs(v - System.Math.Round(v)) < 1e-9 ? "0" : "0.###",
            CultureInfo.InvariantCulture))) + "]";
        var hit = m[0];
        text = text[..hit.Index] + hit.Groups[1].Value + arr + text[(hit.Index + hit.Length)..];
        return true;
    }

    public static bool SetBool(ref string text, string key, bool value)
    {
        var m = new Regex("(\"" + key + "\"\\s*:\\s*)(true|false)").Matches(text);
        if (m.Count != 1) return false;
        var hit = m[0];
        text = text[..hit.Index] + hit.Groups[1].Value + (value ? "true" : "false") + text[(hit.Index + hit.Length)..];
        return true;
    }
}
