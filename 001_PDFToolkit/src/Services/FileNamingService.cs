using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using PDFToolkit.Utils;

namespace PDFToolkit.Services
{
    public class FileNamingService
    {
        private readonly Logger _logger = Logger.Instance;
        private readonly HashSet<string> _usedFileNames = new HashSet<string>();

        /// <summary>
        /// Extracts file name from text using regex pattern.
        /// Example: pattern "Name:(.*)" extracts "John Doe" from "Name: John Doe"
        /// </summary>
        /// <param name="text">Page text</param>
        /// <param name="regexPattern">Regex pattern with capture group</param>
        /// <returns>Extracted and sanitized file name, or null if not found</returns>
        public string? ExtractFileNameFromPattern(string text, string regexPattern)
        {
            try
            {
                // The name comes from group 1 only; a pattern with no capture group never matches
                // here and yields null.
                var match = Regex.Match(text, regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (match.Success && match.Groups.Count > 1)
                {
                    var extracted = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(extracted))
                    {
                        return SanitizeFileName(extracted);
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed user pattern is logged and treated as "no name found", so the caller
                // falls back to the indexed name.
                _logger.Warning($"Regex extraction failed: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Generates a unique file name, handling duplicates with _01, _02, etc.
        /// Checks both in-memory used names AND disk existence for safety.
        /// Thread-safe: uses a lock to prevent race conditions from concurrent threads.
        /// </summary>
        /// <param name="outputFolder">Output folder path</param>
        /// <param name="suggestedName">Suggested base file name (or null to use fallback)</param>
        /// <param name="documentIndex">Document index for fallback naming</param>
        /// <returns>Unique file name without extension</returns>
        public string GenerateUniqueFileName(string outputFolder, string? suggestedName, int documentIndex)
        {
            // The whole check-and-register step runs under the set's lock, so two threads can
            // never be handed the same name.
            lock (_usedFileNames) { return GenerateUniqueFileNameLocked(outputFolder, suggestedName, documentIndex); }
        }

        /// <summary>
        /// For example, base "Ali" already used gives "Ali_01", then "Ali_02"; the counter
        /// continues into the disk check, so a suffix skipped in memory is not reused.
        /// </summary>
        private string GenerateUniqueFileNameLocked(string outputFolder, string? suggestedName, int documentIndex)
        {
            // Use suggested name or fallback to document_000X
            var baseName = !string.IsNullOrWhiteSpace(suggestedName)
                ? suggestedName
                : $"Document_{documentIndex:D4}";

            var counter = 1;
            var fileName = baseName;

            // First check: in-memory used names
            while (_usedFileNames.Contains(fileName))
            {
                fileName = $"{baseName}_{counter:D2}";
                counter++;
            }

            // Second check: disk existence (safety net for edge cases like partial result saves)
            var filePath = Path.Combine(outputFolder, fileName + ".pdf");
            // The disk loop also covers files left from earlier runs that the in-memory set,
            // cleared by Reset, no longer knows about, and keeps skipping names already handed out.
            while (File.Exists(filePath) || _usedFileNames.Contains(fileName))
            {
                fileName = $"{baseName}_{counter:D2}";
                counter++;
                filePath = Path.Combine(outputFolder, fileName + ".pdf");
            }

            // Register
            _usedFileNames.Add(fileName);

            return fileName;
        }

        /// <summary>
        /// Resets the used file names tracker (call at start of new split)
        /// </summary>
        public void Reset()
        {
            // Without this, names from a previous split keep forcing _01 suffixes onto a new one.
            _usedFileNames.Clear();
        }

        private string SanitizeFileName(string fileName)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Invalid characters are turned into separators; runs of them collapse into one "_",
            // and leading or trailing ones vanish.
            var sanitized = string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
            
            // Trim to reasonable length (leave room for suffix and extension)
            sanitized = sanitized.Trim().Trim('.');
            // The 100-character cap leaves room for the "_NN" suffix and ".pdf".
            if (sanitized.Length > 100)
            {
                sanitized = sanitized.Substring(0, 100);
            }
            
            return sanitized;
        }
    }
}
