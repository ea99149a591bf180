/*
 * Splits one source PDF into several output PDFs in five ways: by keyword or regex matches in page
 * text, by split points from a RuleExecutionService rule (optionally sorted into groups by
 * GroupingEngine), by a fixed page count, by an explicit page list, or by employee group, where
 * each detected payslip is matched to a group member. Every path ends in SaveDocument or its
 * per-thread wrapper SaveDocumentIndependent, which copy pages with iText and fall back to
 * PdfSharp. Instance state is a cancel flag and one FileNamingService, both reset when a split
 * starts. Static state is a lock and a per-folder registry of names reserved across parallel
 * workers.
 */
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using PDFToolkit.Models;
using PDFToolkit.Utils;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PDFToolkit.Services
{
    /// <summary>
    /// One FileNamingService and one RuleExecutionService belong to each instance. The name
    /// registry and its lock are static, so every instance shares them.
    /// </summary>
    public class PdfSplitterService
    {
        // Minimum length at which a bare digit run found in page text is trusted as a
        // member key without a nearby employee-number label.
        private const int MinFullTextKeyLength = 6;
        // Serialises output-name reservation across the parallel per-document saves of
        // by-group extraction.
        private static readonly object _nameLock = new object();
        /// <summary>
        /// Names already handed out by UniqueIn, per output folder path, compared
        /// case-insensitively. It is cleared when a grouped split starts, and it is only read or
        /// written while _nameLock is held.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> _folderNames =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Any run of ASCII, Arabic-Indic (٠-٩) or Eastern/Urdu-Persian (۰-۹) digits in
        // extracted text.
        private static readonly System.Text.RegularExpressions.Regex DigitRunRegex =
            new System.Text.RegularExpressions.Regex("[0-9٠-٩۰-۹]+",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Matches any Unicode letter. ResolveEmployeeName accepts a captured tag value as a name
        /// only if it holds at least one letter.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LetterRegex =
            new System.Text.RegularExpressions.Regex(@"\p{L}",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        // Label words that mark a run of digits as an employee number.
        private static readonly string[] EmployeeNumberLabels =
            { "وظيف", "موظف", "رقم", "emp", "staff", "no.", "id", "#", "code", "كود" };

        private readonly PDFToolkit.Utils.Logger _logger = PDFToolkit.Utils.Logger.Instance;
        private readonly FileNamingService _fileNaming;
        /// <summary>
        /// Only AnalyzePdfAsync is called on it. It turns a rule into the list of split points
        /// (page ranges with suggested names and captured tag values) used below.
        /// </summary>
        private readonly RuleExecutionService _ruleExecutor;
        /// <summary>
        /// A plain bool polled by the loops and the parallel workers. Cancel sets it.
        /// SplitPdfAsync, SplitPdfByPageCount, ExtractPages and SplitPdfByGroupsAsync clear it on
        /// entry, so a Cancel issued before one of them starts has no effect on that call.
        /// </summary>
        private bool _isCancelled;

        public PdfSplitterService()
        {
            _fileNaming = new FileNamingService();
            _ruleExecutor = new RuleExecutionService();
        }

        /// <summary>
        /// Only raises the flag. A save already in progress runs to its end, and each loop stops at
        /// its next check of _isCancelled.
        /// </summary>
        public void Cancel()
        {
            _isCancelled = true;
            _logger.Warning("Processing cancellation requested.");
        }

        /// <summary>True once Stop was asked for, until the next split starts.</summary>
        public bool IsCancelled => _isCancelled;

        /// <summary>
        /// Main entry point - Splits a PDF file into multiple documents
        /// </summary>
        public async Task<SplitResult> SplitPdfAsync(
            string pdfPath,
            string outputFolder,
            string keyword,
            string regexPattern,
            bool enableOCR,
            IProgress<int> progress = null,
            RuleDefinition rule = null)
        {
            // Clears a Cancel left over from an earlier run and resets the naming state, so names
            // chosen in this run do not depend on earlier runs of this instance.
            _isCancelled = false;
            _fileNaming.Reset();
            var stopwatch = Stopwatch.StartNew();
            // Success starts false, so each early return below reports failure through
            // ErrorMessage.
            var result = new SplitResult { SourceFile = pdfPath, Success = false };

            try
            {
                _logger.Info($"Starting to process: {Path.GetFileName(pdfPath)}");

                // IsPdfEncrypted answers false when opening the file throws, so only a readable,
                // encrypted file is turned away here.
                if (IsPdfEncrypted(pdfPath))
                {
                    result.ErrorMessage = "PDF is encrypted and cannot be processed.";
                    _logger.Warning($"Skipped encrypted PDF: {Path.GetFileName(pdfPath)}");
                    return result;
                }

                // Determine split strategy based on rule type
                List<string> outputFiles;

                // A rule takes precedence: when one is given, keyword and regexPattern are not
                // used at all.
                if (rule != null)
                {
                    _logger.Info($"Using rule-based splitting: {rule.Name}");

                    var splitPoints = await _ruleExecutor.AnalyzePdfAsync(pdfPath, rule);

                    if (splitPoints.Any())
                    {
                        // The page count comes from a separate open of the file, because the rule
                        // path never extracts page text here.
                        result.TotalPages = GetPageCount(pdfPath);
                        // When the opened rule carries a grouping, each split point is routed
                        // into a named folder/file instead of a flat Document_NNNN.pdf output.
                        if (rule.Grouping?.Enabled == true && !string.IsNullOrWhiteSpace(rule.Grouping.Field))
                        {
                            _logger.Info($"Found {splitPoints.Count} documents — grouping them by '{rule.Grouping.Field}'");
                            var report = new GroupingReport();
                            // Clearing the static registry under the lock means UniqueIn in this
                            // run does not treat names reserved by an earlier grouped run as
                            // taken.
                            lock (_nameLock)
                            {
                                _folderNames.Clear();
                            }
                            // Grouped saving runs on a worker thread. SplitPdfGrouped fills in the
                            // report object, which is attached to the result afterwards.
                            outputFiles = await Task.Run(() =>
                                SplitPdfGrouped(pdfPath, splitPoints, outputFolder,
                                                rule.Grouping, progress, report));
                            result.Grouping = report;
                            // DocumentCount is set only on this path. It counts detected
                            // documents, so it can differ from OutputFileCount when a whole group
                            // is written as one combined file.
                            result.DocumentCount = splitPoints.Count;
                        }
                        else
                        {
                            _logger.Info($"Found {splitPoints.Count} split points");
                            outputFiles = await Task.Run(() =>
                                SplitPdfUsingRules(pdfPath, splitPoints, outputFolder, progress));
                        }
                    }
                    else
                    {
                        _logger.Warning("No split points found with current rule. PDF will not be split.");
                        result.ErrorMessage = "No split points found with current rule.";
                        // TotalPages is still filled in so the caller can show the size of a file
                        // that produced no output.
                        result.TotalPages = GetPageCount(pdfPath);
                        return result;
                    }
                }
                else
                {
                    // Standard keyword-based splitting
                    _logger.Info("Extracting text from PDF pages...");
                    var pages = await Task.Run(() => ExtractTextFromPdf(pdfPath));
                    result.TotalPages = pages.Count;

                    if (pages.Count == 0)
                    {
                        result.ErrorMessage = "PDF has no pages.";
                        return result;
                    }

                    _logger.Info("Detecting document boundaries...");
                    // Runs on the calling context. It marks IsDocumentStart, and SuggestedFileName
                    // for regex captures, on the PageInfo objects, and SplitPdfIntoFiles then
                    // reads those marks.
                    DetectDocumentBoundaries(pages, keyword, regexPattern);

                    _logger.Info("Splitting PDF into separate documents...");
                    outputFiles = await Task.Run(() =>
                        SplitPdfIntoFiles(pdfPath, pages, outputFolder, regexPattern, progress));
                }

                result.OutputFiles = outputFiles;
                result.OutputFileCount = outputFiles.Count;
                // Success is set once saving returns, including when the list is empty or a Cancel
                // stopped the loop part way through.
                result.Success = true;

                stopwatch.Stop();
                result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;

                _logger.Success($"Successfully split {Path.GetFileName(pdfPath)} into {result.OutputFileCount} files in {result.ProcessingTimeMs}ms");
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends up here. Only its message is kept,
                // Success stays false and ProcessingTimeMs is not set.
                result.ErrorMessage = ex.Message;
                result.Success = false;
                _logger.Error($"Failed to process {Path.GetFileName(pdfPath)}", ex);
            }

            return result;
        }

        /// <summary>
        /// Splits a PDF by fixed page count per document
        /// </summary>
        public List<string> SplitPdfByPageCount(string pdfPath, string outputFolder, int pagesPerFile, IProgress<int> progress = null)
        {
            _isCancelled = false;
            _fileNaming.Reset();
            var outputFiles = new List<string>();
            int totalPages = GetPageCount(pdfPath);

            if (totalPages == 0) return outputFiles;

            string baseName = Path.GetFileNameWithoutExtension(pdfPath);
            // Example: 23 pages with pagesPerFile 10 gives Ceiling(2.3) = 3 files.
            int totalFiles = (int)Math.Ceiling((double)totalPages / pagesPerFile);

            for (int i = 0; i < totalFiles; i++)
            {
                if (_isCancelled) break;
                int startPage = i * pagesPerFile + 1;
                // For the third chunk (i = 2) the start is 21 and the end is Min(30, 23) = 23, so
                // the last file is shorter.
                int endPage = Math.Min((i + 1) * pagesPerFile, totalPages);

                var pageNumbers = Enumerable.Range(startPage, endPage - startPage + 1).ToList();
                // With a source named report.pdf, the third chunk is suggested as report_p21-p23,
                // and i + 1 is passed as the document index.
                string suggestedName = $"{baseName}_p{startPage}-p{endPage}";

                // Each chunk reopens the source. A chunk whose save fails comes back as null, is
                // logged and left out, and the loop goes on.
                string outputPath = SaveDocumentIndependent(pdfPath, pageNumbers, outputFolder, suggestedName, i + 1);
                if (outputPath != null)
                {
                    outputFiles.Add(outputPath);
                }

                progress?.Report((int)((i + 1) / (double)totalFiles * 100));
            }

            return outputFiles;
        }

        /// <summary>
        /// Extracts specific pages from a PDF into a new file
        /// </summary>
        public string ExtractPages(string pdfPath, List<int> pageNumbers, string outputFolder, string outputName = null)
        {
            _isCancelled = false;
            _fileNaming.Reset();
            Directory.CreateDirectory(outputFolder);
            string baseName = Path.GetFileNameWithoutExtension(pdfPath);
            // Index 1 is passed as the document index. Without outputName, the name is the source
            // name plus _extracted.
            string uniqueName = _fileNaming.GenerateUniqueFileName(outputFolder, outputName ?? baseName + "_extracted", 1);
            string outputPath = Path.Combine(outputFolder, uniqueName + ".pdf");

            try
            {
                using var reader = new PdfReader(pdfPath);
                using var sourcePdf = new PdfDocument(reader);
                // FileShare.None keeps other handles from opening the target while it is being
                // written.
                using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
                // No compression and PDF 1.4, the same writer settings SaveDocument uses.
                var writerProperties = new WriterProperties()
                    .SetFullCompressionMode(false)
                    .SetCompressionLevel(0)
                    .SetPdfVersion(PdfVersion.PDF_1_4);

                using var writer = new PdfWriter(fs, writerProperties);
                using var newPdf = new PdfDocument(writer);
                // Page numbers are 1-based and are copied in list order, so a list such as 5, 2
                // puts page 5 first.
                sourcePdf.CopyPagesTo(pageNumbers, newPdf);
                // The document, writer and stream are closed explicitly so the file is fully
                // written before TrialWatermark.Add is given its path. The using declarations
                // dispose them again at the end of the scope.
                newPdf.Close();
                writer.Close();
                fs.Close();

                if (!LicenseGuard.IsLicensed)
                    PDFToolkit.Utils.TrialWatermark.Add(outputPath);

                _logger.Success($"Extracted pages {string.Join(",", pageNumbers)} → {uniqueName}.pdf");
                return outputPath;
            }
            catch (Exception ex)
            {
                _logger.Warning($"iText extract failed, falling back to PdfSharp: {ex.Message}");
                try
                {
                    // PdfSharp reopens the source from its path in Import mode, which allows pages
                    // to be added to another document. Its page list is 0-based, hence pageNum -
                    // 1.
                    using var sourceDoc = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    using var newDoc = new PdfSharp.Pdf.PdfDocument();
                    foreach (var pageNum in pageNumbers)
                        newDoc.AddPage(sourceDoc.Pages[pageNum - 1]);
                    // The copy is saved in the temp folder under the same name and then moved over
                    // outputPath with overwrite, replacing whatever the failed iText attempt left
                    // there.
                    string tempPath = Path.Combine(Path.GetTempPath(), uniqueName + ".pdf");
                    newDoc.Save(tempPath);
                    if (!LicenseGuard.IsLicensed) AddWatermark(tempPath);
                    File.Move(tempPath, outputPath, true);
                    return outputPath;
                }
                catch (Exception ex2)
                {
                    _logger.Error($"Extract pages fallback failed", ex2);
                    // The exception only propagates when both libraries have failed, and the
                    // PdfSharp error is kept as the inner exception.
                    throw new Exception($"Failed to extract pages: {ex2.Message}", ex2);
                }
            }
        }

        /// <summary>
        /// Splits multiple PDF files in a batch
        /// </summary>
        public async Task<List<SplitResult>> SplitMultiplePdfsAsync(
            List<string> pdfPaths,
            string outputFolder,
            string keyword,
            string regexPattern,
            bool enableOCR,
            IProgress<int> progress = null,
            RuleDefinition rule = null)
        {
            var results = new List<SplitResult>();
            int totalFiles = pdfPaths.Count;

            for (int i = 0; i < totalFiles; i++)
            {
                // Checked before each file. A Cancel during a file stops that file's own loops,
                // and the batch then stops here at the next file boundary, even though
                // SplitPdfAsync clears the flag when it starts.
                if (_isCancelled)
                {
                    _logger.Warning("Batch processing cancelled by user.");
                    break;
                }

                string pdfPath = pdfPaths[i];
                _logger.Info($"Processing file {i + 1} of {totalFiles}: {Path.GetFileName(pdfPath)}");

                // Per-file progress is not forwarded (null is passed). Every file writes into the
                // same outputFolder with the same keyword, pattern and rule.
                var result = await SplitPdfAsync(pdfPath, outputFolder, keyword, regexPattern, enableOCR, null, rule);
                results.Add(result);

                // Example: with 3 files the reports are 33, 66 and 100.
                int overallProgress = (int)((i + 1) / (double)totalFiles * 100);
                progress?.Report(overallProgress);
            }

            return results;
        }

        // ============================================
        // PRIVATE METHODS
        // ============================================

        private void DetectDocumentBoundaries(List<PageInfo> pages, string keyword, string regexPattern)
        {
            // Marks pages in place. A page is a document start when its text contains keyword
            // (case-insensitive) or matches regexPattern. The first page is always a start, so
            // every page belongs to some document.
            for (int i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                bool isBoundary = false;

                // Check keyword
                if (!string.IsNullOrWhiteSpace(keyword) && page.TextContent.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    isBoundary = true;
                    _logger.Info($"Page {page.PageNumber}: Keyword match found.");
                }

                // Check regex
                if (!string.IsNullOrWhiteSpace(regexPattern))
                {
                    try
                    {
                        // The pattern is parsed again for every page, with IgnoreCase and
                        // Multiline, so ^ and $ also match at line breaks inside the page text. An
                        // invalid pattern throws here, and the error is only logged, on every
                        // page.
                        var match = Regex.Match(page.TextContent, regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        if (match.Success)
                        {
                            isBoundary = true;
                            _logger.Info($"Page {page.PageNumber}: Regex match found.");

                            // Extract suggested filename from regex groups
                            if (match.Groups.Count > 1)
                            {
                                page.SuggestedFileName = _fileNaming.ExtractFileNameFromPattern(page.TextContent, regexPattern);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Regex matching failed on page {page.PageNumber}: {ex.Message}");
                    }
                }

                // Example: with matches on pages 4 and 9 of 12, the starts are 1, 4 and 9, which
                // SplitPdfIntoFiles later saves as pages 1-3, 4-8 and 9-12.
                if (i == 0 || isBoundary)
                {
                    page.IsDocumentStart = true;
                }
            }
        }

        private List<string> SplitPdfIntoFiles(
            string sourcePdfPath,
            List<PageInfo> pages,
            string outputFolder,
            string regexPattern,
            IProgress<int> progress)
        {
            // Walks the pages in order and collects page numbers until the next start page, then
            // saves the collected run. The source is opened once here and shared by every save in
            // this method.
            var outputFiles = new List<string>();

            Directory.CreateDirectory(outputFolder);

            using var reader = new PdfReader(sourcePdfPath);
            using var sourcePdf = new PdfDocument(reader);

            var currentPages = new List<int>();
            string currentFileName = null;
            int docIndex = 1;

            for (int idx = 0; idx < pages.Count; idx++)
            {
                if (_isCancelled) break;

                var page = pages[idx];

                // If document start detected, save currently accumulated pages
                if (page.IsDocumentStart && currentPages.Count > 0)
                {
                    // A run is flushed when the next start arrives. The first page is a start but
                    // nothing is pending yet, so the first save happens at the second start.
                    string savedPath = SaveDocument(sourcePdf, sourcePdfPath, currentPages, outputFolder, currentFileName, docIndex);
                    outputFiles.Add(savedPath);
                    docIndex++;

                    currentPages.Clear();
                    currentFileName = null;
                }

                // Add page
                currentPages.Add(page.PageNumber);

                // If suggested filename exists, cache it
                if (page.IsDocumentStart && !string.IsNullOrWhiteSpace(page.SuggestedFileName))
                {
                    // The name is taken only from a start page, so it belongs to the document
                    // starting here, not to the one just flushed.
                    currentFileName = page.SuggestedFileName;
                }

                int progressPercent = (int)((idx + 1) / (double)pages.Count * 100);
                progress?.Report(progressPercent);
            }

            // Save last remaining pages
            if (currentPages.Count > 0 && !_isCancelled)
            {
                // The final run has no later start page to flush it, so it is saved here unless
                // the run was cancelled.
                string savedPath = SaveDocument(sourcePdf, sourcePdfPath, currentPages, outputFolder, currentFileName, docIndex);
                outputFiles.Add(savedPath);
            }

            return outputFiles;
        }

        private List<string> SplitPdfUsingRules(
            string sourcePdfPath,
            List<SplitPoint> splitPoints,
            string outputFolder,
            IProgress<int> progress = null)
        {
            // The bag gathers paths from the parallel workers. Its order is not the split-point
            // order, so the returned list is unordered.
            var outputFiles = new ConcurrentBag<string>();
            int completed = 0;
            int total = splitPoints.Count;

            // One core is left free. On a single-core machine Math.Max keeps the degree at 1.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            };

            Parallel.For(0, total, options, (i, state) =>
            {
                if (_isCancelled)
                {
                    // Break stops iterations above this index from starting. Lower ones may still
                    // run, and each of them sees the flag and returns at once.
                    state.Break();
                    return;
                }

                var point = splitPoints[i];
                // Example: StartPage 5 and EndPage 7 give pages 5, 6 and 7. EndPage equal to
                // StartPage - 1 gives an empty list, and anything lower gives a negative count,
                // which Enumerable.Range rejects with an exception.
                var pageNumbers = Enumerable.Range(point.StartPage, point.EndPage - point.StartPage + 1).ToList();
                // Each worker opens its own source document through SaveDocumentIndependent, so no
                // PdfDocument is shared between workers. i + 1 is passed as the document index for
                // naming.
                string outputPath = SaveDocumentIndependent(sourcePdfPath, pageNumbers, outputFolder, point.SuggestedFilename, i + 1);

                if (outputPath != null)
                {
                    outputFiles.Add(outputPath);
                }

                // Interlocked keeps the count exact across workers. The reports themselves can
                // arrive out of order, so a lower percentage may follow a higher one.
                int currentCompleted = Interlocked.Increment(ref completed);
                int progressPercent = (int)((currentCompleted / (double)total) * 100);
                progress?.Report(progressPercent);
            });

            return outputFiles.ToList();
        }

        private string SaveDocumentIndependent(string sourcePdfPath, List<int> pageNumbers, string outputFolder, string suggestedName, int documentIndex)
        {
            // Opens a private reader and document for one save. Any failure, including a failure
            // of the PdfSharp fallback inside SaveDocument, is logged and returned as null, and
            // callers skip null paths.
            try
            {
                using var reader = new PdfReader(sourcePdfPath);
                using var sourcePdf = new PdfDocument(reader);
                return SaveDocument(sourcePdf, sourcePdfPath, pageNumbers, outputFolder, suggestedName, documentIndex);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to save parallel document: {ex.Message}", ex);
                return null;
            }
        }

        private int GetPageCount(string pdfPath)
        {
            // Opens the file only to count its pages. Errors while opening are not caught here and
            // reach the caller.
            using var reader = new PdfReader(pdfPath);
            using var pdf = new PdfDocument(reader);
            return pdf.GetNumberOfPages();
        }

        private string SaveDocument(
            PdfDocument sourcePdf,
            string sourcePdfPath,
            List<int> pageNumbers,
            string outputFolder,
            string suggestedName,
            int documentIndex)
        {
            // Ensure output folder exists
            if (!Directory.Exists(outputFolder))
            {
                // Writes the given 1-based pages of an already open source into outputFolder and
                // returns the path written. iText is tried first, and PdfSharp, reading the source
                // file path again, is the fallback. The folder is created on demand.
                Directory.CreateDirectory(outputFolder);
                _logger.Info($"Created output folder: {outputFolder}");
            }

            // Strip .pdf from suggestedName to avoid double extension
            if (!string.IsNullOrWhiteSpace(suggestedName) &&
                suggestedName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                suggestedName = Path.GetFileNameWithoutExtension(suggestedName);

            // Build output path
            string outputFileName = _fileNaming.GenerateUniqueFileName(outputFolder, suggestedName, documentIndex);
            // Example: the suggestion Slip.pdf has been cut to Slip above, so the file becomes
            // Slip.pdf rather than Slip.pdf.pdf. A null or blank suggestion is passed on unchanged
            // together with documentIndex.
            string outputPath = Path.Combine(outputFolder, outputFileName + ".pdf");

            // If file already exists (from a previous run), delete it first
            if (File.Exists(outputPath))
            {
                // An existing file at the chosen path is deleted first. If Delete throws an
                // IOException, a time-of-day suffix such as _142530 is appended to the name
                // instead. Other exception types from Delete are not caught and propagate.
                try { File.Delete(outputPath); }
                catch (IOException ex)
                {
                    _logger.Warning($"Could not delete existing file {outputFileName}.pdf: {ex.Message}");
                    outputFileName = $"{outputFileName}_{DateTime.Now:HHmmss}";
                    outputPath = Path.Combine(outputFolder, outputFileName + ".pdf");
                }
            }

            try
            {
                // Write using FileStream directly to avoid iText's path-based file locking
                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var writerProperties = new WriterProperties()
                        .SetFullCompressionMode(false)
                        .SetCompressionLevel(0)
                        .SetPdfVersion(PdfVersion.PDF_1_4);

                    using (var writer = new PdfWriter(fs, writerProperties))
                    using (var newPdf = new PdfDocument(writer))
                    {
                        // Pages are copied from the shared source document, so callers that run in
                        // parallel must each pass their own source, as SaveDocumentIndependent
                        // does.
                        sourcePdf.CopyPagesTo(pageNumbers, newPdf);
                        // Closing in this order leaves the file complete on disk before the
                        // watermark step gets its path. The using blocks dispose the same objects
                        // again afterwards.
                        newPdf.Close();
                        writer.Close();
                        fs.Close();
                        if (!LicenseGuard.IsLicensed)
                            TrialWatermark.Add(outputPath);
                        _logger.Success($"Created: {outputFileName}.pdf (Pages: {string.Join(", ", pageNumbers)})");
                        return outputPath;
                    }
                }
            }
            catch (Exception ex)
            {
                // Fallback: PdfSharp extraction
                _logger.Warning($"iText save failed for {outputFileName}.pdf, falling back to PdfSharp: {ex.Message}");
                try
                {
                    // PdfSharp reopens the source from its path, independent of the iText
                    // document, and indexes pages from 0.
                    using var sourceDoc = PdfSharp.Pdf.IO.PdfReader.Open(sourcePdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    using var newDoc = new PdfSharp.Pdf.PdfDocument();
                    foreach (var pageNum in pageNumbers)
                    {
                        var page = sourceDoc.Pages[pageNum - 1];
                        newDoc.AddPage(page);
                    }
                    // The temp copy is moved over outputPath with overwrite, replacing any partial
                    // file left by the failed iText pass.
                    string tempPath = Path.Combine(Path.GetTempPath(), outputFileName + ".pdf");
                    newDoc.Save(tempPath);
                    if (!LicenseGuard.IsLicensed)
                        AddWatermark(tempPath);
                    File.Move(tempPath, outputPath, true);
                    return outputPath;
                }
                catch (Exception ex2)
                {
                    _logger.Error($"Failed to save document {outputFileName}.pdf even with fallback", ex2);
                    // Both libraries have failed at this point, so the error propagates with the
                    // PdfSharp exception as inner exception.
                    throw new Exception($"Failed to save PDF: {ex2.Message}", ex2);
                }
            }
        }

        private void AddWatermark(string pdfPath)
        {
            // Used by the PdfSharp fallbacks on the temp copy, before that copy is moved into
            // place.
            TrialWatermark.Add(pdfPath);
        }

        private static bool IsPdfEncrypted(string pdfPath)
        {
            // Any failure to open the file counts as not encrypted. Only reader.IsEncrypted can
            // answer true.
            try
            {
                using var reader = new PdfReader(pdfPath);
                return reader.IsEncrypted();
            }
            catch
            {
                return false;
            }
        }

        private static List<PageInfo> ExtractTextFromPdf(string pdfPath)
        {
            // Produces one PageInfo per page, numbered from 1. Null text becomes an empty string,
            // so the keyword and regex checks receive non-null text.
            var pages = new List<PageInfo>();

            using var reader = new PdfReader(pdfPath);
            using var pdf = new PdfDocument(reader);

            for (int i = 1; i <= pdf.GetNumberOfPages(); i++)
            {
                string text = PdfTextExtractor.GetTextFromPage(pdf.GetPage(i));

                pages.Add(new PageInfo
                {
                    PageNumber = i,
                    TextContent = text ?? ""
                });
            }

            return pages;
        }

        // ============================================
        // GROUP PAYSLIPS BY FIELD
        // ============================================

        /// <summary>
        /// Routes detected payslips into named output folders/files and writes the
        /// grouping-report CSV.
        /// </summary>
        private List<string> SplitPdfGrouped(
            string sourcePdfPath,
            List<SplitPoint> splitPoints,
            string outputFolder,
            GroupingOptions options,
            IProgress<int> progress,
            GroupingReport report)
        {
            // GroupingEngine.Plan sorts the split points into groups and counts the ones filtered
            // out or without a value. The plan's groups drive all output below.
            var plan = GroupingEngine.Plan(splitPoints, options);
            string baseName = Path.GetFileNameWithoutExtension(sourcePdfPath);

            // A field key such as macro:Department is shown in the report as Department.
            report.Field = options.Field.StartsWith("macro:")
                ? options.Field.Substring("macro:".Length)
                : options.Field;
            report.Excluded = plan.Excluded;
            report.UnknownSkipped = plan.UnknownSkipped;
            // Output is either one combined file per group (FilePerValue) or one subfolder per
            // group holding one file per payslip.
            report.FolderPerValue = options.Output == GroupingOutput.FolderPerValue;

            Directory.CreateDirectory(outputFolder);
            var outputFiles = new List<string>();
            // Case-insensitive, so Sales and SALES count as the same group output name.
            var takenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Progress covers payslip documents, not groups.
            int total = Math.Max(1, plan.Groups.Sum(g => options.Output == GroupingOutput.FilePerValue ? 1 : g.Items.Count));
            // total counts one step per group in FilePerValue mode and one per payslip otherwise,
            // with a floor of 1 to avoid dividing by zero. Example: groups of 3 and 5 payslips
            // give 2 steps or 8 steps.
            int done = 0;

            foreach (var group in plan.Groups)
            {
                if (_isCancelled) break;

                string groupName = GroupingEngine.OutputName(options, group, baseName);
                string unique = groupName;
                // Example: a second group whose output name is Sales becomes Sales (2), and a
                // third becomes Sales (3).
                for (int n = 2; !takenNames.Add(unique); n++)
                    unique = $"{groupName} ({n})";

                if (options.Output == GroupingOutput.FilePerValue)
                {
                    // All of the group's pages go into one combined PDF.
                    var pages = group.Items.SelectMany(i => Enumerable.Range(i.StartPage, i.EndPage - i.StartPage + 1)).ToList();
                    // Pages are joined in item order without removing duplicates. If unique.pdf
                    // already exists, a time suffix is added first. SaveDocument then takes the
                    // name part as its suggestion and applies its own naming step with index 0.
                    var outputPath = Path.Combine(outputFolder, unique + ".pdf");
                    if (File.Exists(outputPath)) outputPath = Path.Combine(outputFolder, $"{unique}_{DateTime.Now:HHmmss}.pdf");
                    // A fresh reader for each group, disposed as soon as the combined file is
                    // saved.
                    using (var reader = new PdfReader(sourcePdfPath))
                    using (var sourcePdf = new PdfDocument(reader))
                        outputPath = SaveDocument(sourcePdf, sourcePdfPath, pages, outputFolder,
                                                  Path.GetFileNameWithoutExtension(outputPath), 0);
                    outputFiles.Add(outputPath);
                    progress?.Report((int)(100.0 * Interlocked.Increment(ref done) / total));
                }
                else
                {
                    // FolderPerValue: each group gets a subfolder, and its payslips are saved one
                    // file each, in parallel.
                    string folder = Path.Combine(outputFolder, unique);
                    Directory.CreateDirectory(folder);
                    var results = new ConcurrentBag<string>();

                    Parallel.For(0, group.Items.Count,
                        new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
                        i =>
                        {
                            // A cancelled worker skips its item without breaking the loop, so the
                            // remaining iterations also return at once.
                            if (_isCancelled) return;
                            var sp = group.Items[i];
                            var pages = Enumerable.Range(sp.StartPage, sp.EndPage - sp.StartPage + 1).ToList();
                            // UniqueIn reserves the name before the save starts. Two workers with
                            // the same suggestion get Name and Name (2), and which worker gets
                            // which depends on timing.
                            var savedPath = SaveDocumentIndependent(sourcePdfPath, pages, folder,
                                                                    UniqueIn(folder, sp.SuggestedFilename, i + 1), i + 1);
                            if (savedPath != null) results.Add(savedPath);
                            progress?.Report((int)(100.0 * Interlocked.Increment(ref done) / total));
                        });

                    // The bag's order is arbitrary, so each group's paths are sorted with
                    // NaturalComparer.Instance before being appended after the previous groups'
                    // paths.
                    outputFiles.AddRange(results.OrderBy(x => x, NaturalComparer.Instance));
                }
                // The report row uses the plan's group name, item count and page count, not the
                // number of files actually written.
                report.Groups.Add((group.Name, group.Items.Count, group.Pages));
                _logger.Success($"Group '{group.Name}': {group.Items.Count} document(s), {group.Pages} page(s)");
            }

            // The CSV is written only when requested and when at least one group exists. A write
            // failure only logs a warning and leaves ReportFile unset.
            if (options.WriteReport && plan.Groups.Count > 0)
            {
                try
                {
                    report.ReportFile = WriteGroupingCsv(outputFolder, baseName, report, plan, options.Field, splitPoints);
                }
                catch (Exception ex)
                {
                    _logger.Warning("Could not write the grouping report: " + ex.Message);
                }
            }

            return outputFiles;
        }

        /// <summary>
        /// Name for a payslip document inside a group folder — unique, and without a
        /// trailing ".pdf" from the suggested name.
        /// </summary>
        private static string UniqueIn(string folder, string suggested, int index)
        {
            // A blank suggestion falls back to a name from the index, so index 7 gives
            // Document_0007. Otherwise the suggestion loses its extension and passes through
            // SafeName.
            string baseName = string.IsNullOrWhiteSpace(suggested) ? $"Document_{index:D4}"
                              : GroupingEngine.SafeName(Path.GetFileNameWithoutExtension(suggested));

            // Documents are saved on parallel workers into the same folder, so the name is
            // reserved atomically: whoever claims it first keeps it, the rest take the next
            // free alternative.
            lock (_nameLock)
            {
                // The taken set is kept per folder path in the static dictionary, so it outlasts
                // this call until the next grouped split clears it.
                if (!_folderNames.TryGetValue(folder, out var taken))
                    _folderNames[folder] = taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                string name = baseName;
                // A name is skipped if it was handed out earlier in this run or if a file with
                // that name already exists on disk. Example: with Slip taken, the next request
                // gets Slip (2), then Slip (3).
                for (int n = 2; !taken.Add(name) || File.Exists(Path.Combine(folder, name + ".pdf")); n++)
                    name = $"{baseName} ({n})";
                return name;
            }
        }

        private static string WriteGroupingCsv(string folder, string original, GroupingReport report,
                                               GroupingPlan plan, string fieldKey, List<SplitPoint> splitPoints)
        {
            // Q quotes one CSV field: it wraps the text in double quotes and doubles any inner
            // quote, so A "B" becomes "A ""B""". Null becomes an empty quoted field.
            static string Q(string t) => "\"" + (t ?? "").Replace("\"", "\"\"") + "\"";

            var sb = new StringBuilder();
            // The first block is a summary with one row per written group, then optional rows for
            // filtered-out and value-less documents, whose Pages cell is left empty.
            sb.AppendLine($"{Q("Group")},{Q("Documents")},{Q("Pages")}");
            foreach (var g in report.Groups)
                sb.AppendLine($"{Q(g.Name)},{g.Documents},{g.Pages}");
            if (plan.Excluded > 0)
                sb.AppendLine($"{Q("(left out by the filter)")},{plan.Excluded},");
            if (plan.UnknownSkipped > 0)
                sb.AppendLine($"{Q("(no value, left out)")},{plan.UnknownSkipped},");

            // Each document's value as the plan worked it out, over all split points.
            var values = GroupingEngine.ValuesOf(splitPoints, fieldKey);
            // Maps each split point object to the value at its own position in the list returned
            // by ValuesOf, so lookups below work per document rather than per index.
            var valuesPerDocument = splitPoints.Select((sp, i) => (sp, i)).ToDictionary(x => x.sp, x => values[x.i]);

            // A blank line separates the summary from the per-document block.
            sb.AppendLine();
            sb.AppendLine($"{Q("Group")},{Q("Document")},{Q(report.Field)},{Q("From page")},{Q("To page")}");
            foreach (var g in plan.Groups)
            {
                foreach (var sp in g.Items)
                {
                    // The split tag's raw text, falling back to the first captured value.
                    string value = sp.TagValues.TryGetValue("splittag", out var raw) && !String.IsNullOrEmpty(raw)
                        ? raw : (sp.TagValues.Values.FirstOrDefault() ?? "");
                    // value is the text the document itself carried, and resolved is what the
                    // grouping worked out from it, so the two columns can differ.
                    string resolved = valuesPerDocument[sp];
                    sb.AppendLine($"{Q(g.Name)},{Q(value)},{Q(resolved)},{sp.StartPage},{sp.EndPage}");
                }
            }

            // The report is written in the top output folder. For source Payroll.pdf it is named
            // from Payroll - grouping report after SafeName. An existing report of that name is
            // overwritten.
            string path = Path.Combine(folder, GroupingEngine.SafeName(original + " - grouping report") + ".csv");
            // UTF-8 with BOM — Excel misreads unmarked UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        // ============================================
        // EXTRACT EMPLOYEE GROUPS
        // ============================================

        /// <summary>
        /// Extracts the payslips of one employee group from a PDF
        /// </summary>
        public async Task<SplitResult> SplitPdfByGroupAsync(
            string pdfPath,
            string outputFolder,
            RuleDefinition rule,
            EmployeeGroup group,
            GroupOutputMode outputMode,
            bool createGroupSubfolder,
            IProgress<int> progress = null)
        {
            // Wraps a single group as a one-job batch and returns its only result.
            return (await SplitPdfByGroupsAsync(pdfPath, outputFolder, new[] { (group, rule) },
                                                outputMode, createGroupSubfolder, progress))[0];
        }

        /// <summary>
        /// Extracts the payslips of several employee groups from one PDF, detecting
        /// payslips once per rule and reading each page's text once.
        /// </summary>
        public async Task<List<SplitResult>> SplitPdfByGroupsAsync(
            string pdfPath,
            string outputFolder,
            IReadOnlyList<(EmployeeGroup, RuleDefinition)> jobs,
            GroupOutputMode outputMode,
            bool createGroupSubfolder,
            IProgress<int> progress = null)
        {
            // Only the cancel flag is reset here. Naming state is reset per job inside
            // ExtractGroup.
            _isCancelled = false;
            // One result per job, in job order, created up front so every job has a result even if
            // processing stops early.
            var results = jobs.Select(j => new SplitResult { SourceFile = pdfPath }).ToList();

            try
            {
                if (IsPdfEncrypted(pdfPath))
                {
                    // Every job gets the same error, because no job can read the file.
                    foreach (var encrypted in results)
                        encrypted.ErrorMessage = "PDF is encrypted and cannot be processed.";
                    _logger.Warning($"Skipped encrypted PDF: {Path.GetFileName(pdfPath)}");
                    return results;
                }

                int totalPages = GetPageCount(pdfPath);
                // Split points are cached per rule Id, so jobs that share a rule analyse the PDF
                // once. Page text is cached by page number across all jobs.
                var splitCache = new Dictionary<string, List<SplitPoint>>();
                var pageTextCache = new Dictionary<int, string>();

                for (int i = 0; i < jobs.Count; i++)
                {
                    if (_isCancelled) break;

                    var (group, jobRule) = jobs[i];
                    var result = results[i];
                    result.TotalPages = totalPages;
                    var stopwatch = Stopwatch.StartNew();

                    // Each job owns an equal slice of 0-100. With 3 jobs the slices are 0-33,
                    // 33-66 and 66-100, and an inner report of 50 for the second job maps to 33 +
                    // 50*33/100 = 49.
                    int sliceStart = i * 100 / jobs.Count;
                    int sliceEnd = (i + 1) * 100 / jobs.Count;
                    // Progress<int> posts its callback to the context captured when it is created,
                    // so an inner report can reach the caller after the slice-end report below.
                    IProgress<int> groupProgress = progress == null ? null : new Progress<int>(p =>
                        progress.Report(sliceStart + p * (sliceEnd - sliceStart) / 100));

                    try
                    {
                        _logger.Info($"Extracting group '{group.Name}' ({group.Members.Count} employees) from {Path.GetFileName(pdfPath)}");

                        // A null rule uses the empty key, so every job without a rule shares the
                        // one-page-per-document split.
                        string cacheKey = jobRule?.Id ?? string.Empty;
                        if (!splitCache.TryGetValue(cacheKey, out var splitPoints))
                        {
                            if (jobRule != null)
                            {
                                _logger.Info($"Detecting payslips with rule: {jobRule.Name}");
                                splitPoints = await _ruleExecutor.AnalyzePdfAsync(pdfPath, jobRule);
                            }
                            else
                            {
                                // Without a rule every page is its own payslip: a 4-page PDF gives
                                // ranges 1-1 through 4-4.
                                splitPoints = Enumerable.Range(1, totalPages)
                                    .Select(p => new SplitPoint { StartPage = p, EndPage = p })
                                    .ToList();
                            }
                            splitCache[cacheKey] = splitPoints;
                        }

                        if (splitPoints.Count == 0)
                        {
                            result.ErrorMessage = "No payslips detected with the selected rule.";
                            _logger.Warning($"{group.Name}: {result.ErrorMessage}");
                            // continue skips this job's timing and slice-end report, and goes on
                            // to the next job.
                            continue;
                        }

                        // 10 marks detection as done. ExtractGroup then reports 10-70 while
                        // matching and 70-100 while saving.
                        groupProgress?.Report(10);

                        var outputFiles = await Task.Run(() =>
                            ExtractGroup(pdfPath, outputFolder, splitPoints, group, outputMode,
                                         createGroupSubfolder, groupProgress, result, pageTextCache));

                        result.OutputFiles = outputFiles;
                        result.OutputFileCount = outputFiles.Count;
                        // A job counts as successful only if it wrote at least one file. When
                        // nothing was written, a message naming the group is set unless an earlier
                        // one exists.
                        result.Success = outputFiles.Count > 0;
                        if (!result.Success && string.IsNullOrEmpty(result.ErrorMessage))
                            result.ErrorMessage = $"No employees of '{group.Name}' were found in this PDF.";
                    }
                    catch (Exception ex)
                    {
                        result.ErrorMessage = ex.Message;
                        result.Success = false;
                        _logger.Error($"Group '{group.Name}' failed for {Path.GetFileName(pdfPath)}", ex);
                    }

                    result.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
                    progress?.Report(sliceEnd);
                }
            }
            catch (Exception ex)
            {
                // Only failures outside a single job reach here, for example while counting pages.
                // Results not yet successful and still without a message get this one.
                foreach (var failed in results.Where(r => !r.Success && string.IsNullOrEmpty(r.ErrorMessage)))
                    failed.ErrorMessage = ex.Message;
                _logger.Error($"Group extraction failed for {Path.GetFileName(pdfPath)}", ex);
            }

            return results;
        }

        private List<string> ExtractGroup(
            string pdfPath,
            string outputFolder,
            List<SplitPoint> splitPoints,
            EmployeeGroup group,
            GroupOutputMode outputMode,
            bool createGroupSubfolder,
            IProgress<int> progress,
            SplitResult result,
            Dictionary<int, string> pageTextCache)
        {
            var outputFiles = new List<string>();
            // Naming state is reset per job, so file names in one job do not depend on those
            // chosen for earlier jobs.
            _fileNaming.Reset();
            string targetFolder = createGroupSubfolder
                ? Path.Combine(outputFolder, SanitizeName(group.Name))
                : outputFolder;

            // Every key a member supplies maps to that member. When two members share a key,
            // TryAdd keeps the first in member order.
            var keyToMember = new Dictionary<string, GroupMember>();
            foreach (var groupMember in group.Members)
            {
                foreach (var key in groupMember.GetKeys())
                    keyToMember.TryAdd(key, groupMember);
            }

            // One reader per job, used both for text extraction during matching and for every save
            // below.
            using var reader = new PdfReader(pdfPath);
            using var sourcePdf = new PdfDocument(reader);

            var matches = new List<(SplitPoint Split, GroupMember Member)>();
            for (int i = 0; i < splitPoints.Count; i++)
            {
                if (_isCancelled) break;

                var split = splitPoints[i];
                // Each split point goes to at most one member, the first one found. One member can
                // match several split points.
                var member = FindMember(sourcePdf, split, keyToMember, pageTextCache);
                if (member != null)
                {
                    matches.Add((split, member));
                    _logger.Info($"✓ {member.DisplayLabel}: pages {split.StartPage}-{split.EndPage}");
                }

                // Matching fills the 10-70 part of the job's progress.
                progress?.Report(10 + (int)((i + 1) / (double)splitPoints.Count * 60));
            }

            var found = matches.Select(m => m.Member).Distinct().ToList();
            // Except compares members with their default equality and also drops duplicate entries
            // from the member list.
            var missing = group.Members.Except(found).ToList();

            // PagesExtracted sums every matched range, so a page is counted twice if two matches
            // overlap, while SingleFile output below removes duplicate pages.
            result.GroupReport = new GroupSplitReport
            {
                GroupName = group.Name,
                TotalMembers = group.Members.Count,
                FoundMembers = found.Select(m => m.DisplayLabel).ToList(),
                MissingMembers = missing.Select(DescribeMember).ToList(),
                PagesExtracted = matches.Sum(m => m.Split.EndPage - m.Split.StartPage + 1)
            };

            _logger.Info($"Group '{group.Name}': found {found.Count} of {group.Members.Count} employees");
            foreach (var absent in missing)
                _logger.Warning($"Not found in PDF: {DescribeMember(absent)}");

            // Nothing is written, and no folder is created, when no payslip matched or the run was
            // cancelled. The report above is still set.
            if (matches.Count == 0 || _isCancelled)
                return outputFiles;

            Directory.CreateDirectory(targetFolder);
            string baseName = Path.GetFileNameWithoutExtension(pdfPath);

            if (outputMode == GroupOutputMode.SingleFile)
            {
                // SingleFile: the pages of all matches, de-duplicated and sorted ascending, so
                // payslips appear in page order rather than match order. Example: matches 7-8 and
                // 2-3 give 2, 3, 7, 8.
                var pages = matches
                    .SelectMany(m => Enumerable.Range(m.Split.StartPage, m.Split.EndPage - m.Split.StartPage + 1))
                    .Distinct()
                    .OrderBy(p => p)
                    .ToList();
                // Example: group Sales and source Payroll.pdf give the name Sales - Payroll.
                string combinedName = SanitizeName(group.Name + " - " + baseName);
                outputFiles.Add(SaveDocument(sourcePdf, pdfPath, pages, targetFolder, combinedName, 1));
                progress?.Report(100);
            }
            else
            {
                for (int i = 0; i < matches.Count; i++)
                {
                    if (_isCancelled) break;

                    var (split, member) = matches[i];
                    var pages = Enumerable.Range(split.StartPage, split.EndPage - split.StartPage + 1).ToList();
                    // part is the match's position in match order, starting at 1, and it fills the
                    // {part} placeholder.
                    string fileName = BuildEmployeeFileName(group, member, split, i + 1);
                    outputFiles.Add(SaveDocument(sourcePdf, pdfPath, pages, targetFolder, fileName, i + 1));

                    progress?.Report(70 + (int)((i + 1) / (double)matches.Count * 30));
                }
            }

            return outputFiles;
        }

        /// <summary>
        /// Finds the group member a payslip belongs to — first through its captured tag
        /// values, then through the digit runs in its page text.
        /// </summary>
        private GroupMember FindMember(
            PdfDocument sourcePdf,
            SplitPoint split,
            Dictionary<string, GroupMember> keyToMember,
            Dictionary<int, string> pageTextCache)
        {
            // Tag values are tried first, in the dictionary's enumeration order. Any variant that
            // equals a key wins, with none of the length or label checks applied to page text.
            foreach (var value in split.TagValues.Values)
            {
                foreach (var token in TokenVariants(value))
                {
                    if (keyToMember.TryGetValue(token, out var tagMember))
                        return tagMember;
                }
            }

            // Only keys of 8 or more characters are searched for inside longer digit runs below.
            var longKeys = keyToMember.Keys.Where(k => k.Length >= 8).ToList();

            for (int page = split.StartPage; page <= split.EndPage; page++)
            {
                // Each page's text is read at most once and shared across jobs through the cache.
                // A page whose extraction throws is cached as empty text.
                if (!pageTextCache.TryGetValue(page, out var text))
                {
                    try
                    {
                        text = PdfTextExtractor.GetTextFromPage(sourcePdf.GetPage(page)) ?? string.Empty;
                    }
                    catch
                    {
                        text = string.Empty;
                    }
                    pageTextCache[page] = text;
                }

                // Digit runs are checked in text order, page by page, and the first accepted hit
                // decides the member.
                foreach (Match run in DigitRunRegex.Matches(text))
                {
                    foreach (var token in TokenVariants(run.Value))
                    {
                        // An exact hit needs a token of at least 6 characters or an
                        // employee-number label near the run. Example: 1234 is accepted only if a
                        // label such as Emp appears within 40 characters, while 123456 is accepted
                        // outright.
                        if (keyToMember.TryGetValue(token, out var textMember)
                            && (token.Length >= MinFullTextKeyLength || IsLabelledInteger(text, run)))
                            return textMember;

                        // A token longer than 8 digits can hold a long key inside it. Example: the
                        // run 9912345678 holds the key 12345678 and matches here. The key must be
                        // strictly shorter than the token.
                        if (token.Length > 8)
                        {
                            var contained = longKeys.FirstOrDefault(k =>
                                token.Length > k.Length && token.Contains(k, StringComparison.Ordinal));
                            if (contained != null)
                                return keyToMember[contained];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True when a digit run is a whole integer (not part of a decimal or grouped
        /// amount) with an employee-number label near it.
        /// </summary>
        private static bool IsLabelledInteger(string text, Match number)
        {
            // True when position i holds a decimal or grouping separator (dot, comma, or U+066B or
            // U+066C) and the character on its far side, digitSide, is a digit.
            bool IsSeparatorNextToDigit(int i, int digitSide) =>
                i >= 0 && i < text.Length
                && (text[i] == '.' || text[i] == ',' || text[i] == '\u066B' || text[i] == '\u066C')
                && digitSide >= 0 && digitSide < text.Length
                && char.IsDigit(text[digitSide]);

            // Example: in 1,250.00 the run 250 has a comma before it with the digit 1 beyond, so
            // it is part of an amount and is rejected.
            int before = number.Index - 1;
            int after = number.Index + number.Length;
            if (IsSeparatorNextToDigit(before, before - 1) || IsSeparatorNextToDigit(after, after + 1))
                return false;

            // The context window is 40 characters on each side of the run, clipped to the text.
            // Labels match case-insensitively as plain substrings, so short ones such as id or #
            // also match inside longer words.
            int start = Math.Max(0, number.Index - 40);
            int end = Math.Min(text.Length, after + 40);
            string context = text.Substring(start, end - start);
            return EmployeeNumberLabels.Any(label => context.Contains(label, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The lookup forms of a value: the normalised whole value, and each digit run
        /// in it as written, reversed and without leading zeros.
        /// </summary>
        private static IEnumerable<string> TokenVariants(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                yield break;

            string normalized = EmployeeGroup.NormalizeKey(text);
            // The whole normalised value is offered only if it is 1 to 30 characters long.
            if (normalized.Length > 0 && normalized.Length <= 30)
                yield return normalized;

            foreach (Match run in DigitRunRegex.Matches(text))
            {
                string digits = EmployeeGroup.NormalizeKey(run.Value);
                // Digit runs shorter than 2 characters after normalising are skipped.
                if (digits.Length < 2)
                    continue;

                yield return digits;

                // Example: 12345 also yields 54321. A palindrome such as 1221 is not yielded
                // twice.
                string reversed = new string(digits.Reverse().ToArray());
                if (reversed != digits)
                    yield return reversed;

                // Example: 000123 also yields 123. 0007 would give 7, which is dropped as shorter
                // than 2.
                string unpadded = digits.TrimStart('0');
                if (unpadded.Length >= 2 && unpadded != digits)
                    yield return unpadded;
            }
        }

        private static string BuildEmployeeFileName(EmployeeGroup group, GroupMember member, SplitPoint split, int part)
        {
            // The split's suggested name without its extension, or empty when there is none.
            string splitName = Path.GetFileNameWithoutExtension(split.SuggestedFilename ?? string.Empty);
            string employeeName = ResolveEmployeeName(member, split);

            // Placeholders are replaced case-insensitively, so {NAME} works like {name}. A blank
            // group pattern falls back to EmployeeGroup.DefaultFilenamePattern. Example: pattern
            // {group}_{part} with group Sales and part 4 gives Sales_004.
            string fileName = (string.IsNullOrWhiteSpace(group.FilenamePattern) ? EmployeeGroup.DefaultFilenamePattern : group.FilenamePattern)
                .Replace("{name}", employeeName, StringComparison.OrdinalIgnoreCase)
                .Replace("{group}", group.Name, StringComparison.OrdinalIgnoreCase)
                .Replace("{id}", member.IdentityNumber, StringComparison.OrdinalIgnoreCase)
                .Replace("{empno}", member.EmployeeNumber, StringComparison.OrdinalIgnoreCase)
                .Replace("{splitname}", splitName, StringComparison.OrdinalIgnoreCase)
                .Replace("{part}", part.ToString("D3"), StringComparison.OrdinalIgnoreCase);

            fileName = SanitizeName(fileName);
            // If sanitising leaves nothing, the name falls back to the sanitised group name plus
            // the part number, such as Sales_004.
            return !string.IsNullOrWhiteSpace(fileName)
                ? fileName
                : $"{SanitizeName(group.Name)}_{part:D3}";
        }

        private static string ResolveEmployeeName(GroupMember member, SplitPoint split)
        {
            // Name order: the member's own name, then a captured tag value that reads like a name,
            // then the employee number, then the identity number.
            if (!string.IsNullOrWhiteSpace(member.Name))
                return member.Name;

            // A captured tag value that reads like a name, macro captures first.
            string tagged = split.TagValues
                .OrderByDescending(kv => kv.Key.StartsWith("macro:", StringComparison.Ordinal))
                .Select(kv => kv.Value)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v) && LetterRegex.IsMatch(v) && v.Length <= 80);

            // A tag value qualifies only if it holds a letter and is at most 80 characters long.
            // OrderByDescending on the macro: prefix puts macro captures first and keeps the rest
            // in their original order, since LINQ ordering is stable.
            if (!string.IsNullOrWhiteSpace(tagged))
                return tagged.Trim();

            return string.IsNullOrWhiteSpace(member.EmployeeNumber)
                ? member.IdentityNumber
                : member.EmployeeNumber;
        }

        private static string DescribeMember(GroupMember m)
        {
            // Joins the non-blank parts with a middle dot, as in Name · ID 123 · Emp# 45. A member
            // with no parts gives an empty string.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(m.Name))
                parts.Add(m.Name);
            if (!string.IsNullOrWhiteSpace(m.IdentityNumber))
                parts.Add("ID " + m.IdentityNumber);
            if (!string.IsNullOrWhiteSpace(m.EmployeeNumber))
                parts.Add("Emp# " + m.EmployeeNumber);
            return string.Join(" · ", parts);
        }

        private static string SanitizeName(string name)
        {
            // Each character invalid in file names on this platform becomes an underscore,
            // whitespace runs collapse to one space, and outer spaces and then outer dots are
            // trimmed. The result is cut to 150 characters. Example: HR/Payroll  March. becomes
            // HR_Payroll March.
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            name = Regex.Replace(name, @"\s+", " ").Trim().Trim('.');
            return name.Length <= 150 ? name : name.Substring(0, 150);
        }
    }
}
