using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFToolkit.Models
{
    /// <summary>
    /// "Group &amp; filter" — gathers the split segments by the value of one tag and lets the user
    /// choose which values to include.
    /// </summary>
    public partial class GroupingOptions : ObservableObject
    {
        /// <summary>Whether grouping runs at all.</summary>
        [ObservableProperty]
        private bool _enabled;

        /// <summary>The tag whose value decides a segment's group.</summary>
        [ObservableProperty]
        private string _field = string.Empty;

        /// <summary>
        /// Defaults to FilePerValue, the first enum member.
        /// </summary>
        [ObservableProperty]
        private GroupingOutput _output;

        /// <summary>
        /// Defaults to OriginalOrder, the first enum member.
        /// </summary>
        [ObservableProperty]
        private GroupingSort _sort;

        /// <summary>Output name pattern.</summary>
        [ObservableProperty]
        private string _namePattern = "{group}";

        /// <summary>Bundle the pages whose field is blank into one extra group (named by <see cref="UnknownName"/>).</summary>
        [ObservableProperty]
        private bool _includeUnknown = true;

        /// <summary>Name given to the bundle of pages whose field is blank.</summary>
        [ObservableProperty]
        private string _unknownName = "Unspecified";

        /// <summary>The distinct field values, each with an include tickbox and an optional rename.</summary>
        public ObservableCollection<GroupValueSetting> Values { get; set; } = new();

        /// <summary>Whether a report is written.</summary>
        [ObservableProperty]
        private bool _writeReport = true;

        /// <summary>
        /// A deep copy, including the value settings.
        /// </summary>
        public GroupingOptions Clone()
        {
            // Scalar settings are copied first; Values has no setter call here and is filled item
            // by item below.
            var copy = new GroupingOptions
            {
                Enabled = Enabled,
                Field = Field,
                Output = Output,
                Sort = Sort,
                NamePattern = NamePattern,
                IncludeUnknown = IncludeUnknown,
                UnknownName = UnknownName,
                WriteReport = WriteReport
            };
            // Each value setting is cloned, so ticking or renaming in the copy leaves the original
            // untouched.
            foreach (var value in Values)
            {
                copy.Values.Add(value.Clone());
            }
            return copy;
        }
    }
}
