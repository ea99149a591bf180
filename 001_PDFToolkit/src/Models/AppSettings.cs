/*
 * Stores user preferences as plain properties and persists them as indented JSON in a PDFToolkit
 * folder under the roaming application data folder. Load builds an instance from that file, and
 * Save writes the current instance back. Any property missing from the file keeps its initializer
 * default. Both methods swallow every exception, so callers never see an I/O or parse failure.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;

namespace PDFToolkit.Models
{
    public class AppSettings
    {
        public bool EnableOCR { get; set; } = false;
        public string DefaultOutputPath { get; set; } =
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public string OcrLanguage { get; set; } = "eng";
        public string LastRegexPattern { get; set; } = @"Invoice\s+#(\d+)";
        public string LastKeyword { get; set; } = "Invoice";
        public string Language { get; set; } = "en";
        public string Theme { get; set; } = "Light";
        /// <summary>Last selected rule, kept across sessions.</summary>
        public string LastRuleId { get; set; } = string.Empty;

        /// <summary>Last Employee Group Split selection, kept across sessions.</summary>
        public List<string> LastMultiGroupIds { get; set; } = new();
        public bool MultiGroupOutputSingleFile { get; set; } = true;

        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PDFToolkit", "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // A file containing the JSON literal null deserializes to null, which the
                    // coalesce turns into a default instance. Malformed JSON throws instead and
                    // falls through to the default below.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch
            {
                // Fall back to defaults on failure
            }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsFilePath);
                // File.WriteAllText does not create missing folders, so without this step the
                // first save on a fresh machine would fail silently.
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(this, options);
                // The whole file is overwritten each time. A failed write is invisible to the
                // caller, so the next Load may return older values or defaults.
                File.WriteAllText(SettingsFilePath, json);
            }
            catch
            {
                // Ignore save failures
            }
        }
    }
}
