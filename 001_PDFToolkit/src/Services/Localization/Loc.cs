using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PDFToolkit.Services.Localization;

/// <summary>
/// Runtime translator (Arabic). The translation table is a flat JSON dictionary embedded as
/// a resource: exact strings plus `{0}` templates. Untranslated strings fall through to
/// English.
/// </summary>
public static class Loc
{
    public const string English = "en";
    public const string Arabic = "ar";

    public static string Language { get; private set; } = English;
    public static bool IsArabic => Language == Arabic;

    public static void Init(string language)
    {
        Language = string.Equals(language, Arabic, StringComparison.OrdinalIgnoreCase)
            ? Arabic
            : English;
        if (!IsArabic)
            return;

        // The table is loaded from an embedded resource (PDFToolkit.Localization.ar.json).
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PDFToolkit.Localization.ar.json");
            if (stream == null)
                return;
            using var doc = JsonDocument.Parse(stream);
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                string? val = p.Value.GetString();
                if (string.IsNullOrEmpty(val))
                    continue;
                // Only single-digit placeholders {0}..{9} make a key a template. A key such as
                // "{10}" is stored as an exact string.
                if (Regex.IsMatch(p.Name, @"\{\d\}"))
                    AddTemplate(p.Name, val);
                else
                    _exact[Norm(p.Name)] = val;
            }
            // Longest template first, so the most specific one wins when several match.
            _templates.Sort((a, b) => b.Rx.ToString().Length.CompareTo(a.Rx.ToString().Length));
        }
        catch
        {
            // Missing/corrupt table: degrade to English rather than crash startup.
        }
    }

    private static void AddTemplate(string source, string target)
    {
        source = Norm(source);
        var sb = new StringBuilder("^");
        int maxArg = 0, last = 0;
        foreach (Match m in Regex.Matches(source, @"\{(\d)\}"))
        {
            sb.Append(Regex.Escape(source.Substring(last, m.Index - last)));
            // The named group g<n> is lazy, so each argument takes the shortest span that lets the
            // literal text after it match. A template repeating the same index defines the group
            // twice, and the last capture wins.
            sb.Append("(?<g").Append(m.Groups[1].Value).Append(">.*?)");
            // maxArg is one more than the highest index seen, not a count. For "{0} of {2}" it is
            // 3, and Lookup skips g1 because that group never matched.
            maxArg = Math.Max(maxArg, int.Parse(m.Groups[1].Value) + 1);
            last = m.Index + m.Length;
        }
        sb.Append(Regex.Escape(source.Substring(last))).Append('$');
        _templates.Add((new Regex(sb.ToString(), RegexOptions.Singleline | RegexOptions.IgnoreCase),
                        target, maxArg));
    }

    /// <summary>
    /// This collapses runs of spaces and tabs and drops carriage returns, but keeps newlines, so
    /// multi-line keys still have to match line for line.
    /// </summary>
    private static string Norm(string s) => Regex.Replace(s.Replace("\r", ""), @"[ \t]+", " ").Trim();

    /// <summary>Translate a freshly-rendered string; returns the input unchanged when English or untranslatable.</summary>
    public static string T(string? text)
    {
        if (string.IsNullOrEmpty(text) || !IsArabic)
            return text ?? string.Empty;
        return Find(text) ?? text;
    }

    /// <summary>Translate a format string, then fill in its arguments.</summary>
    public static string T(string format, params object?[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(format), args);

    // ---- Lookup ----
    private static readonly Dictionary<string, string> _exact = new(StringComparer.Ordinal);
    private static readonly List<(Regex Rx, string Target, int MaxArg)> _templates = new();
    /// <summary>
    /// A null result is cached too, so repeated misses skip the lookup. Past 5000 entries the whole
    /// cache is dropped instead of trimmed.
    /// </summary>
    private static readonly Dictionary<string, string?> _cache = new(StringComparer.Ordinal);
    private static readonly object _lock = new();

    /// <summary>When set, strings that find no translation are collected in <see cref="Misses"/>.</summary>
    public static bool CollectMisses { get; set; }
    /// <summary>Distinct English strings seen during a collection pass and still English after Lookup.</summary>
    public static readonly HashSet<string> Misses = new(StringComparer.Ordinal);

    public static string? Find(string text)
    {
        // Text without any A–Z or a–z letter, such as pure numbers or text already in Arabic, is
        // never looked up or cached.
        if (!IsArabic || string.IsNullOrWhiteSpace(text) || !HasLatin(text))
            return null;
        // Init fills the tables without this lock, so Find assumes Init has finished before any
        // concurrent call.
        lock (_lock)
        {
            if (_cache.TryGetValue(text, out string? hit))
                return hit;
            string? result = Lookup(text);
            if (result == null && CollectMisses)
                Misses.Add(text);
            // Clearing before the insert keeps the count at most 5001.
            if (_cache.Count > 5000)
                _cache.Clear();
            _cache[text] = result;
            return result;
        }
    }

    // True if the string contains Latin (English) text.
    private static bool HasLatin(string s)
    { foreach (char c in s) if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z') return true; return false; }

    private static string? Lookup(string text)
    {
        string key = Norm(text);
        if (key.Length == 0)
            return null;

        if (_exact.TryGetValue(key, out string? v))
            return Keep(text, v);

        foreach ((Regex rx, string target, int maxArg) in _templates)
        {
            var m = rx.Match(key);
            if (!m.Success)
                continue;
            // Whitespace-normalized match; each argument is translated when it is itself
            // a catalog key, otherwise kept as captured.
            string result = target;
            bool ok = true;
            for (int i = 0; i < maxArg; i++)
            {
                var g = m.Groups["g" + i];
                if (!g.Success)
                    continue;
                // A formatted placeholder ({1:...}) must have captured a number; otherwise
                // this template does not apply.
                if (result.Contains("{" + i + ":") && !IsNumber(g.Value.Trim()))
                { ok = false; break; }
                string lv = g.Value.Trim();
                // An argument that is itself an exact key is translated, for example a file-type
                // name. Plural forms use the raw value lv, not lvt.
                string lvt = _exact.TryGetValue(Norm(lv), out string? tc) ? tc : lv;
                // {n:singular|dual|few|many|other} picks by the captured number.
                result = Regex.Replace(result, @"\{" + i + @":([^}]*)\}",
                    pm => Plural(lv, pm.Groups[1].Value));
                result = result.Replace("{" + i + "}", lvt);
            }
            if (ok)
                return Keep(text, result);
        }

        // Multi-line text: translate each line's content, keeping its bullet/indent prefix.
        if (key.Contains('\n'))
        {
            string[] ml = text.Replace("\r", "").Split('\n');
            bool any = false;
            for (int li = 0; li < ml.Length; li++)
            {
                string line = ml[li];
                // p counts leading spaces, tabs and bullet characters. Each line's content is
                // translated through Find recursively, so it also uses templates and the cache.
                int p = line.Length - line.TrimStart(' ', '•', '-', '·', '\t').Length;
                string content = line.Substring(p);
                string? lt = content.Length > 0 ? Find(content) : null;
                if (lt != null) { ml[li] = line.Substring(0, p) + lt; any = true; }
            }
            // A null result is returned only when no line translated. Lines that fail to translate
            // stay in English inside a partly translated result.
            return any ? string.Join("\n", ml) : null;
        }

        // Strip a trailing ":" or "…" and retry for hint lines ("Select a folder:", "Pick
        // a PDF file: …"); some en values already end with it, so try both shapes.
        string bare = key.TrimEnd(':', '…', '.', ' ');
        // This succeeds only when punctuation was actually stripped. "Open…" finds "Open" and
        // returns its translation followed by "…". A trailing "..." becomes "…".
        if (bare.Length > 0 && bare.Length < key.Length && _exact.TryGetValue(bare, out string? t2))
            return Keep(text, t2 + key.Substring(bare.Length).Replace("...", "…"));

        return null;
    }

    /// <summary>Arabic plural picker on the captured number token. <paramref name="forms"/> format: "singular|dual|few(3–10)|many(11–99)|other".</summary>
    private static string Plural(string value, string forms)
    {
        string[] f = forms.Split('|');
        // With fewer than five forms, the first form is always used regardless of the number.
        if (f.Length < 5)
            return value + " " + f[0];
        string digits = value.Replace(",", "").Replace("٬", "").Trim();
        if (!long.TryParse(
            new string(digits.Select(c => c >= '٠' && c <= '٩' ? (char)('0' + (c - '٠')) : c).ToArray()),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long n))
            return value + " " + f[4];
        // n = 1 uses form 0 and n = 2 uses form 1. Otherwise n % 100 picks the form: 3–10 gives
        // few, 11–99 gives many, and 0 (for example 100 or 0) gives other. So 103 is "few" and 111
        // is "many". A negative n makes mod negative and falls to "other".
        long mod = n % 100;
        int idx = n == 1 ? 0 : n == 2 ? 1 : mod >= 3 && mod <= 10 ? 2 : mod >= 11 && mod <= 99 ? 3 : 4;
        return value + " " + f[idx];
    }

    private static bool IsNumber(string v)
    {
        string t = v.Replace(",", "").Replace("٬", "");
        return t.Length > 0 && t.All(char.IsDigit);
    }

    /// <summary>Keep the original leading/trailing whitespace so multi-line markup (XAML
    /// Text="..." strings formatted across lines) survives translation.</summary>
    private static string Keep(string original, string translated)
    {
        // start and end are the lengths of the leading and trailing whitespace. For "  Save\n"
        // that gives 2 and 1, so the result is "  " + translation + "\n".
        int start = original.Length - original.TrimStart().Length;
        int end = original.Length - original.TrimEnd().Length;
        return original.Substring(0, start) + translated + original.Substring(original.Length - end);
    }
}
