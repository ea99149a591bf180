using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PDFToolkit.Services
{
    public class GroupBucket
    {
        public string Name { get; set; } = string.Empty;
        public List<SplitPoint> Items { get; } = new List<SplitPoint>();
        public int Pages => Items.Sum(i => i.EndPage - i.StartPage + 1);
        /// <summary>Collects documents whose value is empty, so mixed-up offices are never merged.</summary>
        public bool IsUnknown { get; set; }
    }

    public class GroupingPlan
    {
        public List<GroupBucket> Groups { get; } = new List<GroupBucket>();
        public int Excluded { get; set; }
        public int UnknownSkipped { get; set; }
    }

    /// <summary>
    /// Buckets split documents by a metadata value (or the auto-tag) after splitting.
    /// Matching is accent a/أ(alef)/ta-marbuta/digit-insensitive so نور·نُور·ـ variants merge.
    /// </summary>
    public static class GroupingEngine
    {
        static readonly Regex Marks = new Regex(@"[ً-ْٰـ]");
        static readonly Regex Spaces = new Regex(@"\s+");

        /// <summary>Canonical merge key: Arabic-folded, digit/punct/space-collapsed, lowercased.</summary>
        public static string Key(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            // FormKC first folds presentation forms and width variants, so the mark and letter
            // replacements below see plain Arabic letters.
            var text = Marks.Replace(value.Normalize(NormalizationForm.FormKC), "");
            // Alef forms, ta marbuta, alef maqsura and the hamza carriers are folded so spelling
            // variants land on one key.
            text = text.Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ٱ', 'ا')
                       .Replace('ة', 'ه').Replace('ى', 'ي').Replace('ؤ', 'و').Replace('ئ', 'ي');

            var digits = new StringBuilder(text.Length);
            // Arabic-Indic and Extended digits become ASCII, so "١٢" and "12" share a key.
            foreach (var c in text)
                digits.Append(c >= '٠' && c <= '٩' ? (char)('0' + (c - '٠'))
                            : c >= '۰' && c <= '۹' ? (char)('0' + (c - '۰'))
                            : c);

            return Spaces.Replace(digits.ToString(), " ").Trim()
                .Trim('.', '،', ',', ':', '-').ToLowerInvariant();
        }

        /// <summary>Cleans a raw tag value for display: trims punctuation/space, keeps inner text.</summary>
        public static string Clean(string? value)
            => string.IsNullOrWhiteSpace(value) ? string.Empty
               : Spaces.Replace(value, " ").Trim().Trim(':', '-').Trim();

        /// <summary>Resolves the grouping value for one split (Tags field or the auto <c>splittag</c>).</summary>
        public static string ValueOf(SplitPoint sp, string field)
            => string.IsNullOrWhiteSpace(field) || !sp.TagValues.TryGetValue(field, out var v) ? string.Empty : Clean(v);

        /// <summary>
        /// Per-document value for the Values list. If the field's values share constant parts (a combined
        /// label like "Branch Name / الله فرع: الجبيل" whose label parts are each constant), keeps only
        /// the tokens whose text varies — the branch name "الجبيل". A genuinely uniform field
        /// (no varying token) keeps its single value.
        /// </summary>
        public static List<string> ValuesOf(IList<SplitPoint> splits, string field)
        {
            var raw = splits.Select(sp => ValueOf(sp, field)).ToList();
            var tokens = raw.Select(Tokens).ToList();
            var filled = tokens.Where(t => t.Count > 0).ToList();
            // Fewer than two distinct token lists means every document has the same value or none,
            // so there are no constant parts to strip.
            if (filled.Select(t => string.Join(" ", t.Select(x => x.Key))).Distinct().Count() < 2) return raw;

            // Typed pages put the English label first, so the Arabic that varies per office sits
            // at the END of the string (and vice-versa) — strip both the common prefix and the
            // common suffix.
            int Common(Func<List<(string Text, string Key)>, int, string> at)
            {
                int n = 0;
                while (filled.All(t => t.Count > n) && filled.All(t => at(t, n) == at(filled[0], n))) n++;
                return n;
            }
            var pre = Common((t, i) => t[i].Key);                  // from the start
            var suf = Common((t, i) => t[t.Count - 1 - i].Key);    // from the end
            if (pre == 0 && suf == 0) return raw;

            var varied = tokens.Select(t =>
            {
                if (t.Count == 0) return string.Empty;
                int front = Math.Min(pre, t.Count);
                // Prefix and suffix may overlap on short values; clamping back to front then
                // yields an empty slice instead of a negative count.
                int back = Math.Max(front, t.Count - suf);          // >= front, no overlap
                return Clean(string.Join(" ", t.Skip(front).Take(back - front).Select(x => x.Text)));
            }).ToList();
            // If stripping leaves fewer than two distinct values, the full raw values are kept, so
            // groups never collapse into one by mistake.
            return varied.Where(v => v.Length > 0).Select(Key).Distinct().Count() >= 2 ? varied : raw;
        }

        /// <summary>Whitespace/colon tokens with their folded keys.</summary>
        static List<(string Text, string Key)> Tokens(string? value)
            => Spaces.Split(Regex.Replace(value ?? "", @"[:：]", " : "))
                .Select(t => (Text: t, Key: Key(t))).Where(t => t.Key.Length > 0).ToList();

        /// <summary>Distinct tag values with their document counts, most frequent first (preview helper).</summary>
        public static List<(string Value, int Count)> DistinctValues(IEnumerable<SplitPoint> splits, string field)
        {
            var seen = new Dictionary<string, (string Display, int Count)>();
            var order = new List<string>();
            var list = splits as IList<SplitPoint> ?? splits.ToList();
            var values = ValuesOf(list, field);
            for (int i = 0; i < list.Count; i++)
            {
                var raw = values[i];
                var k = Key(raw);
                // The first raw spelling seen becomes the display text for the key; later variants
                // only add to the count.
                if (seen.TryGetValue(k, out var cur)) seen[k] = (cur.Display, cur.Count + 1);
                else { seen[k] = (raw, 1); order.Add(k); }
            }
            return order.Select(k => seen[k]).OrderByDescending(x => x.Count).ThenBy(x => x.Display, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>Buckets the splits. Unknown-value splits go to one "needs review" bucket, never merged.</summary>
        public static GroupingPlan Plan(IEnumerable<SplitPoint> splits, Models.GroupingOptions o)
        {
            var plan = new GroupingPlan();
            var settings = new Dictionary<string, Models.GroupValueSetting>();
            foreach (var s in o.Values)
            {
                // The first setting wins when two values fold to the same key.
                var k = Key(s.Value); if (!settings.ContainsKey(k)) settings[k] = s;
            }

            var buckets = new Dictionary<string, GroupBucket>();
            var list = splits as IList<SplitPoint> ?? splits.ToList();
            var values = ValuesOf(list, o.Field);
            for (int i = 0; i < list.Count; i++)
            {
                var sp = list[i];
                var raw = values[i];
                string name;
                // A value made only of punctuation or marks folds to empty and is treated as
                // unknown.
                bool unknown = string.IsNullOrEmpty(Key(raw));

                if (unknown)
                {
                    if (!o.IncludeUnknown) { plan.UnknownSkipped++; continue; }
                    name = string.IsNullOrWhiteSpace(o.UnknownName) ? "Unspecified" : o.UnknownName.Trim();
                }
                else if (settings.TryGetValue(Key(raw), out var st))
                {
                    if (!st.Include) { plan.Excluded++; continue; }
                    name = string.IsNullOrWhiteSpace(st.RenameTo) ? Clean(st.Value) : st.RenameTo.Trim();
                }
                else name = raw;

                var key = (unknown ? "\u0001" : "") + Key(name);
                if (!buckets.TryGetValue(key, out var b)) { b = new GroupBucket { Name = name, IsUnknown = unknown }; buckets[key] = b; plan.Groups.Add(b); }
                b.Items.Add(sp);
            }

            if (o.Sort == Models.GroupingSort.BySplitValue)
                foreach (var g in plan.Groups)
                { var so = g.Items.OrderBy(i => SortKey(i), NaturalComparer.Instance).ToList(); g.Items.Clear(); g.Items.AddRange(so); }

            // Unknown buckets always sort last, then by size and then by name.
            var ordered = plan.Groups.OrderBy(g => g.IsUnknown).ThenByDescending(g => g.Items.Count).ThenBy(g => g.Name, StringComparer.CurrentCulture).ToList();
            plan.Groups.Clear();
            plan.Groups.AddRange(ordered);
            return plan;
        }

        /// <summary>
        /// Falls back to the first tag value when splittag is missing or empty, and to "" when
        /// there are no tags.
        /// </summary>
        static string SortKey(SplitPoint sp) => sp.TagValues.TryGetValue("splittag", out var v) && !string.IsNullOrEmpty(v) ? v : sp.TagValues.Values.FirstOrDefault() ?? "";

        /// <summary>Output name for a group: the chosen tag/macro value, optionally via a pattern.</summary>
        public static string OutputName(Models.GroupingOptions o, GroupBucket g, string original)
        {
            var pat = string.IsNullOrWhiteSpace(o.NamePattern) ? "{group}" : o.NamePattern;
            // "macro:Name" becomes "Name" for {field}.
            var field = o.Field.StartsWith("macro:") ? o.Field.Substring(6) : o.Field;  // tokens hold the bare macro name
            return SafeName(pat.Replace("{group}", g.Name).Replace("{count}", g.Items.Count.ToString(CultureInfo.InvariantCulture))
                               .Replace("{field}", field).Replace("{original}", original)
                               .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd")));
        }

        /// <summary>Makes a string safe as a Windows file name (keeps Arabic/Unicode).</summary>
        public static string SafeName(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            var s = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
            s = Spaces.Replace(s, " ").Trim().Trim('.').Trim();
            if (s.Length > 120) s = s.Substring(0, 120).Trim();
            // A name that sanitizes to nothing becomes "Group", so callers never get an empty file
            // name.
            return string.IsNullOrWhiteSpace(s) ? "Group" : s;
        }
    }

    /// <summary>Numeric-aware ordering so "2" sorts before "10".</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();
        static readonly Regex Parts = new Regex(@"\d+|\D+");
        public int Compare(string? a, string? b)
        {
            var pa = Parts.Matches(a ?? ""); var pb = Parts.Matches(b ?? "");
            for (int i = 0; i < Math.Min(pa.Count, pb.Count); i++)
            {
                var x = pa[i].Value; var y = pb[i].Value;
                // Digit runs are compared by length after stripping leading zeros and then by
                // their digits, so "007" equals "7" and "9" sorts before "10".
                int c = char.IsDigit(x[0]) && char.IsDigit(y[0])
                    ? (x.TrimStart('0').Length != y.TrimStart('0').Length ? x.TrimStart('0').Length.CompareTo(y.TrimStart('0').Length) : string.CompareOrdinal(x.TrimStart('0'), y.TrimStart('0')))
                    : string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
            }
            // When all shared parts tie, the value with fewer parts comes first.
            return pa.Count.CompareTo(pb.Count);
        }
    }
}
