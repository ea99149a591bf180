using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFToolkit.Models
{
    /// <summary>
    /// One distinct value a grouping tag can take, and what to do with it: tick it to include the
    /// value's pages in the output, untick to leave those pages out, optionally rename the value.
    /// </summary>
    public partial class GroupValueSetting : ObservableObject
    {
        /// <summary>
        /// The tag value as found in the page text; it identifies this setting in the list.
        /// </summary>
        [ObservableProperty] private string _value = string.Empty;
        /// <summary>
        /// Empty means the value keeps its own name.
        /// </summary>
        [ObservableProperty] private string _renameTo = string.Empty;
        [ObservableProperty] private bool _include = true;

        /// <summary>
        /// How many segments had this value. Not saved with the rule.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        private int _count;

        /// <summary>
        /// Count is copied as well, so a clone shows the same tally until it is recounted.
        /// </summary>
        public GroupValueSetting Clone() => new()
        {
            Value = Value,
            RenameTo = RenameTo,
            Include = Include,
            Count = Count
        };
    }
}
