/*
 * Builds an output PDF file name from a text pattern by substituting placeholders with supplied
 * values, a zero-padded part number and the current date and time. Each setting is a field behind
 * a property whose setter raises PropertyChanged, so a bound view sees edits. Generate reads those
 * settings on each call and applies its steps in a fixed order: tag values, macros, counter, date
 * and time, then prefix and suffix, character sanitizing, and the ".pdf" extension. Clone copies
 * every setting into a new instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PDFToolkit.Models
{
    public class FilenamePattern : INotifyPropertyChanged
    {
        private string _pattern = "{splittag}";
        private string _prefix = string.Empty;
        private string _suffix = string.Empty;
        private bool _useCounter = true;
        private int _counterStart = 1;
        private int _counterPadding = 3;
        private string _dateFormat = "yyyyMMdd";

        public string Pattern { get => _pattern; set { _pattern = value; OnPropertyChanged(nameof(Pattern)); } }
        public string Prefix { get => _prefix; set { _prefix = value; OnPropertyChanged(nameof(Prefix)); } }
        public string Suffix { get => _suffix; set { _suffix = value; OnPropertyChanged(nameof(Suffix)); } }
        public bool UseCounter { get => _useCounter; set { _useCounter = value; OnPropertyChanged(nameof(UseCounter)); } }
        public int CounterStart { get => _counterStart; set { _counterStart = value; OnPropertyChanged(nameof(CounterStart)); } }
        public int CounterPadding { get => _counterPadding; set { _counterPadding = value; OnPropertyChanged(nameof(CounterPadding)); } }
        public string DateFormat { get => _dateFormat; set { _dateFormat = value; OnPropertyChanged(nameof(DateFormat)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public string Generate(Dictionary<string, string> values, int partNumber)
        {
            var result = Pattern;

            // Replace tag placeholders
            foreach (var kv in values)
            {
                // Keys are wrapped in braces and matched case-sensitively, so key "Invoice" with
                // value "123" turns "{Invoice}" into "123"; because this runs first, a value that
                // itself contains "{part}" or "{date}" is expanded by the later steps.
                result = result.Replace($"{{{kv.Key}}}", kv.Value);
            }

            // Replace any {macro:NAME} references.
            foreach (var kv in values.Where(k => k.Key.StartsWith("macro:")))
            {
                var name = kv.Key.Substring(6);
                result = result.Replace($"{{macro:{name}}}", kv.Value);
                result = result.Replace($"{{macro_{name}}}", kv.Value); // underscore alias also works
            }

            // Replace part number
            if (UseCounter)
            {
                // The "D" format pads to CounterPadding digits, so part 7 with padding 3 gives
                // "007"; when UseCounter is false, "{part}" stays in the name.
                result = result.Replace("{part}", partNumber.ToString($"D{CounterPadding}"));
            }

            // Replace date
            result = result.Replace("{date}", DateTime.Now.ToString(DateFormat));
            result = result.Replace("{time}", DateTime.Now.ToString("HHmmss"));

            // Add prefix and suffix
            result = $"{Prefix}{result}{Suffix}";

            // Sanitize filename
            foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
            {
                // Runs after the prefix and suffix are added, so characters that are invalid in a
                // file name from those, from tag values or from the date format (such as '/') also
                // become '_'.
                result = result.Replace(invalid, '_');
            }

            // The extension is appended after sanitizing, so the final name always ends in ".pdf".
            return $"{result}.pdf";
        }

        public FilenamePattern Clone() => new()
        {
            Pattern = Pattern,
            Prefix = Prefix,
            Suffix = Suffix,
            UseCounter = UseCounter,
            CounterStart = CounterStart,
            CounterPadding = CounterPadding,
            DateFormat = DateFormat
        };
    }
}
