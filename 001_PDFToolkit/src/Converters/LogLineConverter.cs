/*
 * Splits one formatted log line into its clock time, a level colour or its message text for WPF
 * bindings, choosing the part by the converter parameter: "time", "brush", or anything else (null
 * included) for the message. A null or non-string value is treated as an empty string. The shared
 * Instance and the four frozen brushes are reused on every call, and converting back throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Media;

namespace PDFToolkit.Converters
{
    // Parses "[yyyy-MM-dd HH:mm:ss] [LEVEL] message" -> time / color / message.
    public sealed class LogLineConverter : IValueConverter
    {
        public static readonly LogLineConverter Instance = new();

        /// <summary>
        /// The time group takes only the clock part after the date; the level must be word
        /// characters, so a level such as "WARN-1" fails the whole match.
        /// </summary>
        private static readonly Regex Line = new(@"^\[\d{4}-\d\d-\d\d (?<t>[\d:]+)\] \[(?<l>\w+)\] (?<m>.*)$", RegexOptions.Compiled);
        private static readonly Brush Info = Frozen(148, 163, 184);   // slate
        private static readonly Brush Ok = Frozen(34, 197, 94);      // green
        private static readonly Brush Warn = Frozen(245, 158, 11);    // amber
        private static readonly Brush Err = Frozen(239, 68, 68);      // red

        /// <summary>
        /// Freezing makes the brush immutable, so one static instance can be shared by every
        /// binding and used from any thread.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var br = new SolidColorBrush(Color.FromRgb(r, g, b));
            br.Freeze();
            return br;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value as string ?? "";
            var m = Line.Match(s);
            string wanted = parameter as string ?? "msg";

            // A line that doesn't fit the pattern still shows: the whole string as message, an
            // empty time and the Info brush.
            if (!m.Success)
                return wanted == "brush" ? (object)Info : wanted == "time" ? "" : s;

            switch (wanted)
            {
                case "time": return m.Groups["t"].Value;
                case "brush":
                    // The level comparison is case-sensitive, so "Warn", "INFO" or any unlisted
                    // level falls back to Info.
                    return m.Groups["l"].Value switch
                    {
                        "SUCCESS" => Ok,
                        "WARN" => Warn,
                        "ERROR" => Err,
                        _ => Info,
                    };
                default: return m.Groups["m"].Value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
