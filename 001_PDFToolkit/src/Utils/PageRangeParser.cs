using System;
using System.Collections.Generic;
using System.Linq;

namespace PDFToolkit.Utils;

/// <summary>Parse a human page-range string into 1-based page numbers, rejecting
/// anything the user typoed (e.g. "1,5–3") with a friendly reason instead of
/// silently disregarding the whole field.</summary>
public static class PageRangeParser
{
    /// <summary>Returns the selected pages; the error is empty when valid.</summary>
    public static (List<int> Pages, string? Error) Parse(string? input, int totalPages)
    {
        var pages = new List<int>();
        if (string.IsNullOrWhiteSpace(input))
            return (pages, "Page range is empty.");

        // Empty items from stray commas such as "1,,3" are dropped rather than rejected.
        foreach (var raw in input.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.Contains('-'))
            {
                // Only one hyphen is allowed; "1-2-3" gives three parts and is rejected. A
                // negative number like "-2" also lands here.
                var ends = raw.Split('-', StringSplitOptions.TrimEntries);
                if (ends.Length != 2
                    || !int.TryParse(ends[0], out int start)
                    || !int.TryParse(ends[1], out int end))
                    return (pages, $"Invalid range: '{raw}'. Use format: start-end");
                // Bounds are checked before order, so a reversed range that is out of bounds
                // reports the bounds error first.
                if (start < 1 || end > totalPages)
                    return (pages, $"Page {(start < 1 ? start : end)} exceeds document ({totalPages} pages).");
                if (start > end)
                    return (pages, $"Invalid range: '{raw}' — start > end.");
                for (int p = start; p <= end; p++)
                    pages.Add(p);
            }
            else
            {
                if (!int.TryParse(raw, out int page))
                    return (pages, $"Invalid page number: '{raw}'.");
                if (page < 1 || page > totalPages)
                    return (pages, $"Page {page} exceeds document ({totalPages} pages).");
                pages.Add(page);
            }
        }

        // Overlapping entries such as "1-3,2" give each page once, in ascending order.
        pages = pages.Distinct().OrderBy(p => p).ToList();
        // Success returns an empty string, not null; callers should test with IsNullOrEmpty.
        return (pages, string.Empty);
    }
}
