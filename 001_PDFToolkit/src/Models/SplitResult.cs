/*
 * Carries the outcome of splitting one source PDF: the output paths and counts, page total,
 * success flag with an optional error message, elapsed milliseconds, and two optional reports.
 * GroupSplitReport lists which members of a named group were found and which were missing, with
 * the number of pages extracted.
 */
using System.Collections.Generic;

namespace PDFToolkit.Models
{
    public class SplitResult
    {
        public string SourceFile { get; set; } = string.Empty;
        public List<string> OutputFiles { get; set; } = new();
        /// <summary>
        /// A separate settable count, not computed from OutputFiles, so it holds whatever the
        /// caller assigns.
        /// </summary>
        public int OutputFileCount { get; set; }
        public int TotalPages { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public long ProcessingTimeMs { get; set; }

        public GroupSplitReport? GroupReport { get; set; }

        /// <summary>
        /// Optional report type from the services namespace, kept alongside GroupReport; either may
        /// be null.
        /// </summary>
        public PDFToolkit.Services.GroupingReport? Grouping { get; set; }

        public int DocumentCount { get; set; }
    }

    /// <summary>
    /// Which members of a group were found in the source and which are missing.
    /// </summary>
    public class GroupSplitReport
    {
        public string GroupName { get; set; } = string.Empty;
        public int TotalMembers { get; set; }
        public int PagesExtracted { get; set; }
        public List<string> FoundMembers { get; set; } = new();
        public List<string> MissingMembers { get; set; } = new();
    }
}
