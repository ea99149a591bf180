using System.Text.RegularExpressions;
using iText.Kernel.Pdf;
using PDFToolkit.Models;
using PDFToolkit.Utils;

namespace PDFToolkit.Services;

/// <summary>
/// Service for executing split rules and analyzing PDFs
/// </summary>
public class RuleExecutionService
{
    private readonly PdfRenderService _pdfRender;

    public RuleExecutionService()
    {
        _pdfRender = new PdfRenderService();
    }

    /// <summary>
    /// Analyze PDF and find split points based on rule
    /// </summary>
    public async Task<List<SplitPoint>> AnalyzePdfAsync(string pdfPath, RuleDefinition rule)
    {
        return await Task.Run(() => AnalyzePdf(pdfPath, rule));
    }

    private List<SplitPoint> AnalyzePdf(string pdfPath, RuleDefinition rule)
    {
        var splitPoints = new List<SplitPoint>();

        try
        {
            var (isValid, errors) = rule.Validate();
            if (!isValid)
            {
                Logger.Instance.Log($"Rule validation failed: {string.Join(", ", errors)}", LogLevel.Error);
                return splitPoints;
            }

            var pageCount = _pdfRender.GetPageCount(pdfPath);
            if (pageCount == 0)
            {
                Logger.Instance.Log("PDF has no pages", LogLevel.Error);
                return splitPoints;
            }

            // First, find all tag occurrences
            var tagOccurrences = FindTagOccurrences(pdfPath, rule, pageCount);

            // Determine split points based on condition
            switch (rule.Condition)
            {
                case SplitCondition.TriggerForFindDifferentText:
                    splitPoints = DetermineSplitsByDifferentText(tagOccurrences, pageCount, rule);
                    break;

                case SplitCondition.TagValueChanged:
                    splitPoints = DetermineSplitsByValueChange(tagOccurrences, pageCount, rule);
                    break;

                case SplitCondition.EveryOccurrence:
                    splitPoints = DetermineSplitsByEveryOccurrence(tagOccurrences, pageCount, rule, pdfPath);
                    break;

                case SplitCondition.BlankPage:
                    splitPoints = DetermineSplitsByBlankPages(pdfPath, pageCount, rule);
                    break;
            }

            // If no splits were found via matching tags (e.g. Custom Pattern didn't match anything),
            // fall back to one split per PDF page — but ONLY for non-BlankPage conditions.
            // If BlankPage condition found zero result, it means all pages are blank → use all pages.
            if (splitPoints.Count == 0 &&
                rule.Condition != SplitCondition.BlankPage &&
                rule.Condition != SplitCondition.TagValueChanged)
            {
                Logger.Instance.Log("No matching tags found. Falling back to per-page split.", LogLevel.Warning);
                splitPoints = BuildPerPageSplits(tagOccurrences, pageCount, rule, pdfPath);
            }

            // If only one split point covers the entire document and we have no tags,
            // the user likely wants per-page naming (e.g. Custom Pattern with only {page} macro).
            // Detect this case: one split == whole doc AND no tag occurrences at all.
            if (splitPoints.Count == 1
                && splitPoints[0].StartPage == 1
                && splitPoints[0].EndPage == pageCount
                && tagOccurrences.Count == 0
                && rule.Condition != SplitCondition.BlankPage
                && rule.Condition != SplitCondition.TagValueChanged)
            {
                Logger.Instance.Log("No tags found; forcing per-page split for custom macro naming.", LogLevel.Info);
                splitPoints = BuildPerPageSplits(tagOccurrences, pageCount, rule, pdfPath);
            }

            // Fill in the primary tag value (first user-defined tag) for each split
            // so the filename pattern {tagname} is resolved to the real extracted value
            // rather than the literal placeholder string.
            var primaryTag = rule.Tags.FirstOrDefault();
            // Only the first tag is overwritten with the first non-blank value inside the part.
            // Other tags are filled later, and only if they are not already set, so values from
            // DetermineSplits* stay in place.
            if (primaryTag != null)
            {
                foreach (var split in splitPoints)
                {
                    // Prefer the tag value that was found within the split's page range
                    var bestValue = tagOccurrences
                        .Where(o => o.TagName == primaryTag.Name
                                    && o.PageNumber >= split.StartPage
                                    && o.PageNumber <= split.EndPage
                                    && !string.IsNullOrWhiteSpace(o.ExtractedValue))
                        .Select(o => o.ExtractedValue)
                        .FirstOrDefault();

                    if (bestValue != null)
                    {
                        split.TagValues[primaryTag.Name] = bestValue;
                        Logger.Instance.Log($"[{primaryTag.Name.ToUpperInvariant()}] Set on split [{split.StartPage}-{split.EndPage}] → '{bestValue}'", LogLevel.Debug);
                    }
                    else
                    {
                        Logger.Instance.Log($"[{primaryTag.Name.ToUpperInvariant()}] NOT FOUND for split [{split.StartPage}-{split.EndPage}]", LogLevel.Debug);
                    }
                }
            }

            // ALWAYS extract {macro:Name} values from selected rectangles — no condition required
            foreach (var split in splitPoints)
            {
                foreach (var macro in rule.Macros)
                {
                    // Macros are always read from the first page of each part. A part-specific
                    // value that appears only on later pages is not picked up.
                    var rawText = _pdfRender.GetTextFromRectangleNormalized(pdfPath, split.StartPage, macro.X1, macro.Y1, macro.X2, macro.Y2, false); // don't invert here
                    if (!string.IsNullOrWhiteSpace(rawText))
                    {
                        // Strip line-number prefix: "221 بیت المقدس" → "بیت المقدس"
                        rawText = NormalizeMacroText(rawText);
                        // Macro keys carry the "macro:" prefix, so they cannot collide with a tag
                        // of the same name.
                        split.TagValues[$"macro:{macro.Name}"] = rawText.Trim();
                        Logger.Instance.Log($"{{macro:{macro.Name}}} = '{rawText.Trim()}' from split [{split.StartPage}-{split.EndPage}]", LogLevel.Debug);
                    }
                    else
                    {
                        Logger.Instance.Log($"{{macro:{macro.Name}}} region empty for split [{split.StartPage}-{split.EndPage}]", LogLevel.Warning);
                    }
                }
            }

            // After all tag extraction, assign {tagname} values to splits for filename generation
            foreach (var split in splitPoints)
            {
                foreach (var tag in rule.Tags)
                {
                    if (!split.TagValues.ContainsKey(tag.Name))
                    {
                        var occ = tagOccurrences.FirstOrDefault(o =>
                            o.TagName == tag.Name &&
                            o.PageNumber >= split.StartPage &&
                            o.PageNumber <= split.EndPage &&
                            !string.IsNullOrWhiteSpace(o.ExtractedValue));
                        if (occ != null)
                            split.TagValues[tag.Name] = occ.ExtractedValue;
                    }
                }
            }

            // Generate filenames
            GenerateFilenames(splitPoints, rule, Path.GetFileNameWithoutExtension(pdfPath));

            Logger.Instance.Log($"Found {splitPoints.Count} split points", LogLevel.Info);
        }
        catch (Exception ex)
        {
            // Any exception returns no split points, never a partly filled list without filenames.
            Logger.Instance.Log($"Error analyzing PDF: {ex.Message}", LogLevel.Error);
            splitPoints.Clear();
        }

        return splitPoints;
    }

    private List<TagOccurrence> FindTagOccurrences(string pdfPath, RuleDefinition rule, int pageCount)
    {
        var occurrences = new List<TagOccurrence>();

        // A single PdfReader stays open for the whole scan. The page object is fetched but not
        // used, since all text is read through _pdfRender by path and page number.
        using (var reader = new PdfReader(pdfPath))
        using (var pdfDoc = new PdfDocument(reader))
        {
            for (int pageNum = 1; pageNum <= pageCount; pageNum++)
            {
                var page = pdfDoc.GetPage(pageNum);

                foreach (var tag in rule.Tags)
                {
                    // Check if position matches
                    if (!MatchesPosition(tag.Position, pageNum, pageCount))
                        continue;

                    // Extract text using rectangle area
                    string rawText = string.Empty;
                    string? extractedValue = null;

                    // A rectangle counts as set only when both X2 and Y2 are positive. Otherwise
                    // extraction goes straight to the region fallback below.
                    if (tag.X2 > 0 && tag.Y2 > 0)
                    {
                        // Rectangle-based extraction — NO inversion here; tag coordinates are
                        // top-left-origin page fractions, which the render service maps to PDF space.
                        var rectText = _pdfRender.GetTextFromRectangleNormalized(pdfPath, pageNum, tag.X1, tag.Y1, tag.X2, tag.Y2, false);
                        if (!string.IsNullOrWhiteSpace(rectText))
                        {
                            rawText = rectText;
                            if (!string.IsNullOrWhiteSpace(tag.SearchText) || tag.UseRegex)
                            {
                                var searched = TryExtractValue(tag, rectText, pageNum);
                                if (!string.IsNullOrWhiteSpace(searched))
                                {
                                    extractedValue = searched;
                                }
                                else
                                {
                                    // Nothing extracted: use the area text itself
                                    extractedValue = rectText.Trim();
                                }
                            }
                            else
                            {
                                extractedValue = rectText.Trim();
                            }
                        }

                        if (string.IsNullOrWhiteSpace(extractedValue))
                        {
                            // This reads the same rectangle again with the same arguments. Before
                            // it runs, extractedValue can only be empty if rectText was blank, so
                            // the second read returns text only if the extraction itself is not
                            // deterministic.
                            var directText = _pdfRender.GetTextFromRectangleNormalized(pdfPath, pageNum, tag.X1, tag.Y1, tag.X2, tag.Y2, false);
                            if (!string.IsNullOrWhiteSpace(directText))
                            {
                                extractedValue = directText.Trim();
                            }
                        }
                    }

                    // If no region or no text found in region, fall back to full position match
                    if (string.IsNullOrWhiteSpace(rawText) || string.IsNullOrWhiteSpace(extractedValue))
                    {
                        // Try old region-based approach
                        var regionText = _pdfRender.GetTextFromRegion(pdfPath, pageNum, tag.Region);
                        if (!string.IsNullOrWhiteSpace(regionText))
                        {
                            rawText = regionText;
                            extractedValue ??= TryExtractValue(tag, regionText, pageNum);
                        }
                    }

                    // EMIT OCCURRENCE in these cases:
                    // 1. We extracted a value (tag matched normally)
                    // 2. SplitIfBlank is true — even if the area is blank/empty the page counts as "matched/no-match"
                    if (extractedValue != null || tag.SplitIfBlank)
                    {
                        occurrences.Add(new TagOccurrence
                        {
                            PageNumber = pageNum,
                            TagName = tag.Name,
                            ExtractedValue = extractedValue ?? string.Empty,
                            FullText = rawText
                        });
                        Logger.Instance.Log($"Found tag '{tag.Name}' = '{extractedValue}' on page {pageNum}", LogLevel.Debug);
                    }
                    else
                    {
                        // Substring is bounded by the trimmed length, so text shorter than 40
                        // characters does not throw.
                        Logger.Instance.Log($"Tag '{tag.Name}' NOT matched on page {pageNum} (text: '{rawText.Trim().Substring(0, System.Math.Min(40, rawText.Trim().Length))}...')", LogLevel.Debug);
                    }
                }
            }
        }

        return occurrences;
    }

    /// <summary>
    /// Extract value from text using regex, search text, or full match.
    /// </summary>
    private string? TryExtractValue(SplitTag tag, string text, int pageNumber)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Pattern 1: the user's regex pattern
        if (tag.UseRegex && !string.IsNullOrWhiteSpace(tag.RegexPattern))
        {
            var regex = new Regex(tag.RegexPattern, tag.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            var matches = regex.Matches(text);
            if (matches.Count > 0)
            {
                // Use the longest match
                var longestMatch = matches.OrderByDescending(m => m.Value.Length).First();
                // When the pattern has a capture group, only group 1 is returned; otherwise the
                // whole match is returned. The longest whole match is chosen before the group is
                // read, so a shorter group may win over a longer one from another match.
                var matched = longestMatch.Groups.Count > 1
                    ? longestMatch.Groups[1].Value
                    : longestMatch.Value;

                // Normalize Arabic-Indic digits (٠١٢٣٤٥٦٧٨٩) to Latin (0-9)
                matched = NormalizeDigits(matched);

                if (!string.IsNullOrWhiteSpace(matched))
                    return matched;
                // Returning null here skips the numeric fallback below. The fallback runs only
                // when the regex has no match at all.
                return null;
            }
        }
        // Pattern 2: Search Text — find text after a marker string
        else if (!string.IsNullOrWhiteSpace(tag.SearchText))
        {
            var comparison = tag.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int index = text.IndexOf(tag.SearchText, comparison);
            if (index >= 0)
            {
                int afterIndex = index + tag.SearchText.Length;
                var afterText = text[afterIndex..].Trim();

                // Stop at newlines, pipes or tabs
                int stopIndex = afterText.IndexOfAny(new[] { '\n', '\r', '|', '\t' });
                string extracted;
                // The check uses stopIndex > 0, not >= 0. afterText is already trimmed, so a
                // separator at index 0 cannot be a space, but it can be a pipe; in that case the
                // text is split on spaces instead.
                if (stopIndex > 0)
                    extracted = afterText[..stopIndex].Trim();
                else
                    extracted = afterText.Split(' ').FirstOrDefault()?.Trim() ?? afterText;
                // Normalize Arabic-Indic digits → Latin
                extracted = NormalizeDigits(extracted ?? string.Empty);

                if (!string.IsNullOrWhiteSpace(extracted))
                    return extracted;

                // If after-text is empty, the area might just CONTAIN the marker itself
                // In that case, use the marker text as-is (e.g. search text is the only text in the area)
                if (string.IsNullOrWhiteSpace(afterText))
                {
                    var markerOnly = NormalizeDigits(tag.SearchText);
                    if (!string.IsNullOrWhiteSpace(markerOnly))
                        return markerOnly;
                }
            }
        }

        // Fallback: extract a number-like pattern (runs of 2 to 20 digits)
        var allNumberMatches = Regex.Matches(text, @"\b\d{2,20}\b").ToList();
        if (allNumberMatches.Any())
        {
            // On page 1, the split number is typically the LAST number on the page.
            // On other pages, use the first match.
            var fallbackMatch = (pageNumber == 1 && allNumberMatches.Count > 1)
                ? allNumberMatches.Last()
                : allNumberMatches.First();

            var fallbackRaw = NormalizeDigits(fallbackMatch.Value);
            // Log the actual text for debugging
            var txt = text.Trim().Replace("\n", " ").Replace("\r", " ");
            if (txt.Length > 200) txt = txt.Substring(0, 200);
            Logger.Instance.Log($"[NumericFallback] Tag '{tag.Name}' page {pageNumber} used number '{fallbackRaw}' (last of {allNumberMatches.Count}). Text snippet: '{txt}'", LogLevel.Debug);
            return fallbackRaw;

        }

        return null;
    }

    /// <summary>
    /// Convert Arabic-Indic digits (٠١٢٣٤٥٦٧٨٩) to Latin (0123456789).
    /// </summary>
    private string NormalizeDigits(string value)
    {
        static char MapDigit(char c) => c switch
        {
            '٠' => '0',
            '١' => '1',
            '٢' => '2',
            '٣' => '3',
            '٤' => '4',
            '٥' => '5',
            '٦' => '6',
            '٧' => '7',
            '٨' => '8',
            '٩' => '9',
            '۰' => '0',
            '۱' => '1',
            '۲' => '2',
            '۳' => '3',
            '۴' => '4',
            '۵' => '5',
            '۶' => '6',
            '۷' => '7',
            '۸' => '8',
            '۹' => '9',
            _ => c
        };
        if (string.IsNullOrWhiteSpace(value)) return value;
        return new string(value.Select(MapDigit).ToArray()).Trim();
    }

    private bool MatchesPosition(TagPosition position, int pageNum, int totalPages)
    {
        return position switch
        {
            TagPosition.FirstPage => pageNum == 1,
            TagPosition.LastPage => pageNum == totalPages,
            TagPosition.AnyPage => true,
            TagPosition.SpecificRegion => true, // Already filtered when searching for text
            _ => true
        };
    }

    /// <summary>
    /// Only the first tag name group, in order of first occurrence, drives the splits; occurrences
    /// of other tags are ignored here. Example: pages 1, 2, 3 with values A, A, B give splits 1-2
    /// (A) and 3-pageCount (B).
    /// </summary>
    private List<SplitPoint> DetermineSplitsByDifferentText(
        List<TagOccurrence> occurrences,
        int pageCount,
        RuleDefinition rule)
    {
        var splitPoints = new List<SplitPoint>();

        if (occurrences.Count == 0)
            return splitPoints;

        // Group by tag name
        var groupedByTag = occurrences.GroupBy(o => o.TagName).FirstOrDefault();
        if (groupedByTag == null)
            return splitPoints;

        var orderedOccurrences = groupedByTag.OrderBy(o => o.PageNumber).ToList();
        string? currentValue = null;
        int startPage = 1;

        for (int i = 0; i < orderedOccurrences.Count; i++)
        {
            var current = orderedOccurrences[i];

            // An occurrence with an empty value, which SplitIfBlank produces, counts as a distinct
            // value, so a blank area between two equal values ends a part and starts another.
            if (currentValue != null && current.ExtractedValue != currentValue)
            {
                // Value changed - create split point
                int endPage = current.PageNumber - 1;
                splitPoints.Add(new SplitPoint
                {
                    StartPage = startPage,
                    EndPage = endPage,
                    TagValues = new Dictionary<string, string> { { current.TagName, currentValue } }
                });
                Logger.Instance.Log($"Split: pages {startPage}-{endPage} = '{currentValue}'", LogLevel.Info);

                startPage = current.PageNumber;
            }

            currentValue = current.ExtractedValue;

            // Last occurrence
            if (i == orderedOccurrences.Count - 1)
            {
                // The final part always runs to the last page of the file, even past the page of
                // the last occurrence. Pages before the first occurrence fall into the first part,
                // because startPage begins at 1.
                splitPoints.Add(new SplitPoint
                {
                    StartPage = startPage,
                    EndPage = pageCount,
                    TagValues = new Dictionary<string, string> { { current.TagName, current.ExtractedValue } }
                });
                Logger.Instance.Log($"Split (final): pages {startPage}-{pageCount} = '{current.ExtractedValue}'", LogLevel.Info);
            }
        }

        return splitPoints;
    }

    private List<SplitPoint> DetermineSplitsByValueChange(
        List<TagOccurrence> occurrences,
        int pageCount,
        RuleDefinition rule)
    {
        // Same as DifferentText
        return DetermineSplitsByDifferentText(occurrences, pageCount, rule);
    }

    private List<SplitPoint> DetermineSplitsByEveryOccurrence(
        List<TagOccurrence> occurrences,
        int pageCount,
        RuleDefinition rule,
        string pdfPath)
    {
        // For custom-pattern naming (each split gets its own {page}-{tagname} filename),
        // we need one split point per PDF page — not just one per tag occurrence.
        return BuildPerPageSplits(occurrences, pageCount, rule, pdfPath);
    }

    /// <summary>
    /// Build one SplitPoint per PDF page, using the first tag occurrence found on that page.
    /// Used for per-page custom naming patterns.
    /// </summary>
    private List<SplitPoint> BuildPerPageSplits(
        List<TagOccurrence> occurrences,
        int pageCount,
        RuleDefinition rule,
        string pdfPath)
    {
        var splitPoints = new List<SplitPoint>();

        // Keep only the first occurrence per page, in the order the tags appear in the rule,
        // because FindTagOccurrences loops over tags inside each page.
        var occurrenceLookup = occurrences
            .GroupBy(o => o.PageNumber)
            .ToDictionary(g => g.Key, g => g.First());

        for (int pageNum = 1; pageNum <= pageCount; pageNum++)
        {
            occurrenceLookup.TryGetValue(pageNum, out var pageOcc);

            // Fall back to the first rule tag name when the page has no occurrence
            var tagName = pageOcc?.TagName ?? rule.Tags.FirstOrDefault()?.Name ?? "tag";
            var tagValue = pageOcc?.ExtractedValue ?? string.Empty;

            var values = new Dictionary<string, string>
            {
                { "splittag", tagValue },
                { "tagname", tagName }
            };
            // The tag name is written as its own key only when it is not "splittag" or "tagname",
            // so a tag with one of those names never replaces these entries.
            if (!values.ContainsKey(tagName))
            {
                values[tagName] = tagValue;
            }

            splitPoints.Add(new SplitPoint
            {
                StartPage = pageNum,
                EndPage = pageNum,
                TagValues = values
            });
        }

        return splitPoints;
    }

    private string GetRawPageText(string pdfPath, int pageNumber)
    {
        try
        {
            using (var reader = new PdfReader(pdfPath))
            using (var pdfDoc = new iText.Kernel.Pdf.PdfDocument(reader))
            {
                if (pageNumber < 1 || pageNumber > pdfDoc.GetNumberOfPages())
                    return string.Empty;

                var page = pdfDoc.GetPage(pageNumber);
                var strategy = new iText.Kernel.Pdf.Canvas.Parser.Listener.SimpleTextExtractionStrategy();
                return iText.Kernel.Pdf.Canvas.Parser.PdfTextExtractor.GetTextFromPage(page, strategy) ?? string.Empty;
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    private List<SplitPoint> DetermineSplitsByBlankPages(
        string pdfPath,
        int pageCount,
        RuleDefinition rule)
    {
        var splitPoints = new List<SplitPoint>();

        // Find all blank pages
        var blankPageNumbers = new List<int>();
        for (int i = 1; i <= pageCount; i++)
        {
            // 10 is passed through to IsPageBlank as its threshold.
            if (_pdfRender.IsPageBlank(pdfPath, i, 10))
            {
                blankPageNumbers.Add(i);
            }
        }

        if (blankPageNumbers.Count == 0)
        {
            // No blank pages — use all pages as one segment
            splitPoints.Add(new SplitPoint { StartPage = 1, EndPage = pageCount });
            return splitPoints;
        }

        int start = 1;
        foreach (var blankPage in blankPageNumbers)
        {
            // Only split if there is actual content before this blank page
            if (blankPage > start)
            {
                splitPoints.Add(new SplitPoint { StartPage = start, EndPage = blankPage - 1 });
            }
            start = blankPage + 1;
        }

        // If the last page is blank, start becomes pageCount + 1 and no trailing part is added. If
        // every page is blank the list stays empty.
        if (start <= pageCount)
            splitPoints.Add(new SplitPoint { StartPage = start, EndPage = pageCount });

        return splitPoints;
    }

    private void GenerateFilenames(List<SplitPoint> splits, RuleDefinition rule, string originalFilename)
    {
        for (int i = 0; i < splits.Count; i++)
        {
            var split = splits[i];
            // The fixed keys are set after copying TagValues, so they replace any tag values
            // stored under the same names. "splittag" and "tagname" keep the values a per-page
            // split already holds under those keys; otherwise they come from the dictionary's
            // first entry, which follows insertion order only as long as nothing has been removed.
            var allValues = new Dictionary<string, string>(split.TagValues)
            {
                ["pagebegin"] = split.StartPage.ToString(),
                ["pageend"] = split.EndPage.ToString(),
                ["original"] = originalFilename,
                ["splittag"] = split.TagValues.GetValueOrDefault("splittag", split.TagValues.FirstOrDefault().Value ?? string.Empty),
                ["tagname"] = split.TagValues.GetValueOrDefault("tagname", split.TagValues.FirstOrDefault().Key ?? string.Empty)
            };

            // i + 1 gives a 1-based sequence number for each part, in list order.
            split.SuggestedFilename = SanitizeFilename(rule.FilenamePattern.Generate(allValues, i + 1));
        }
    }

    /// <summary>
    /// Strip leading line-number prefix from extracted text.
    /// E.g. "221 بیت المقدس" → "بیت المقدس"
    /// A run of digits followed by whitespace followed by Arabic-script text is a line number.
    /// </summary>
    private string NormalizeMacroText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        // Remove line-number prefix: leading digits + space(s) before Arabic-script content
        text = text.Trim();
        // The prefix is stripped only when at least one character from the Arabic block U+0600 to
        // U+06FF follows, and the remainder is longer than 2 characters. Otherwise, leading
        // numbers on Latin text are kept. "." does not match newlines, so multi-line text is not
        // stripped.
        var m = Regex.Match(text, @"^(\d+)\s+([\u0600-\u06FF].+)$");
        if (m.Success && m.Groups[2].Value.Length > 2)
            return m.Groups[2].Value.Trim();
        return text;
    }

    private string SanitizeFilename(string filename)
    {
        filename ??= string.Empty;

        // Replace characters that are not allowed in a file name (including path separators)
        var invalidChars = Path.GetInvalidFileNameChars();
        // Slashes are mapped explicitly in addition to the platform's invalid-character set,
        // because on some platforms that set does not include the backslash.
        filename = new string(filename.Select(c => invalidChars.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());

        // A name made only of dots would refer to the current or parent folder
        if (filename.Length > 0 && filename.All(c => c == '.'))
            filename = new string('_', filename.Length);

        // Collapse double underscores without touching other characters
        while (filename.Contains("__"))
            filename = filename.Replace("__", "_");

        return filename;
    }
}
