/*
 * Defines a splitting rule: its tags, macros, split condition, separator handling, file-name
 * pattern, grouping options and free-form metadata. Scalar settings sit in fields behind
 * properties that raise PropertyChanged, and most of their setters also stamp ModifiedDate with
 * the current time. Validate gathers every problem it finds into one list rather than stopping at
 * the first. Clone produces an independent copy with a new identity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PDFToolkit.Models
{
    public class RuleDefinition : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string; Clone relies on this too and assigns a new
        /// one.
        /// </summary>
        private string _id = Guid.NewGuid().ToString();
        private string _name = "New Rule";
        private string _description = string.Empty;
        private SplitCondition _condition;
        private SeparatorPageMode _separatorMode;
        private int _separatorPageOffset = 1;
        private bool _isEnabled = true;
        private DateTime _createdDate = DateTime.Now;
        private DateTime _modifiedDate = DateTime.Now;
        private string _samplePdfPath = string.Empty;

        public string Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
        /// <summary>
        /// Name, Description, Condition, SeparatorMode, SeparatorPageOffset and IsEnabled update
        /// ModifiedDate; Id, the two dates and SamplePdfPath do not, and neither do changes inside
        /// the Tags or Macros collections.
        /// </summary>
        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); ModifiedDate = DateTime.Now; } }
        public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); ModifiedDate = DateTime.Now; } }
        public ObservableCollection<SplitTag> Tags { get; set; } = new();
        public ObservableCollection<TextMacro> Macros { get; set; } = new();
        public SplitCondition Condition { get => _condition; set { _condition = value; OnPropertyChanged(nameof(Condition)); ModifiedDate = DateTime.Now; } }
        public SeparatorPageMode SeparatorMode { get => _separatorMode; set { _separatorMode = value; OnPropertyChanged(nameof(SeparatorMode)); ModifiedDate = DateTime.Now; } }
        public int SeparatorPageOffset { get => _separatorPageOffset; set { _separatorPageOffset = value; OnPropertyChanged(nameof(SeparatorPageOffset)); ModifiedDate = DateTime.Now; } }
        public FilenamePattern FilenamePattern { get; set; } = new();
        public GroupingOptions Grouping { get; set; } = new();
        /// <summary>
        /// Free-form key/value tags attached to the rule.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new();
        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); ModifiedDate = DateTime.Now; } }
        public DateTime CreatedDate { get => _createdDate; set { _createdDate = value; OnPropertyChanged(nameof(CreatedDate)); } }
        public DateTime ModifiedDate { get => _modifiedDate; set { _modifiedDate = value; OnPropertyChanged(nameof(ModifiedDate)); } }
        public string SamplePdfPath { get => _samplePdfPath; set { _samplePdfPath = value; OnPropertyChanged(nameof(SamplePdfPath)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns valid only when no error was added, together with all the error messages found.
        /// </summary>
        public (bool isValid, List<string> errors) Validate()
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(Name))
                errors.Add("Rule name is required");

            // A BlankPage split needs no tags; every other condition requires at least one.
            if (Tags.Count == 0 && Condition != SplitCondition.BlankPage)
                errors.Add("At least one tag must be defined");

            // A non-regex tag fails on blank search text, while a regex tag is checked only by the
            // next test, for its pattern.
            if (Tags.Any(t => string.IsNullOrWhiteSpace(t.SearchText) && !t.UseRegex))
                errors.Add("All tags must have search text or regex pattern");

            if (Tags.Any(t => t.UseRegex && string.IsNullOrWhiteSpace(t.RegexPattern)))
                errors.Add("Tags using regex must have a pattern defined");

            // The property pattern is false when Grouping is null, so grouping checks are skipped
            // for a rule without grouping options.
            if (Grouping is { Enabled: true })
            {
                if (string.IsNullOrWhiteSpace(Grouping.Field))
                    errors.Add("Group & filter: choose the field to group by");
                else if (!Tags.Any(t => t.Name == Grouping.Field)
                         && !Macros.Any(m => "macro:" + m.Name == Grouping.Field))
                    errors.Add("Group & filter: the field to group by no longer exists — choose it again");

                if (string.IsNullOrWhiteSpace(Grouping.NamePattern))
                    errors.Add("Group & filter: the output name can't be empty (use {group})");
            }

            return (errors.Count == 0, errors);
        }

        /// <summary>
        /// Makes a new rule with a new Id, " (Copy)" added to the name and creation and
        /// modification dates set to now; the other settings are copied.
        /// </summary>
        public RuleDefinition Clone()
        {
            var clone = new RuleDefinition
            {
                Id = Guid.NewGuid().ToString(),
                Name = Name + " (Copy)",
                Description = Description,
                Condition = Condition,
                SeparatorMode = SeparatorMode,
                SeparatorPageOffset = SeparatorPageOffset,
                IsEnabled = IsEnabled,
                CreatedDate = DateTime.Now,
                ModifiedDate = DateTime.Now,
                SamplePdfPath = SamplePdfPath,
                FilenamePattern = FilenamePattern.Clone(),
                // Old rule files have no "Grouping" entry; keep them working — grouping simply stays off.
                Grouping = (Grouping ?? new GroupingOptions()).Clone()
            };

            foreach (var tag in Tags)
            {
                // Tags are copied with their own Clone, so edits to the copy's tags leave the
                // original's untouched.
                clone.Tags.Add(tag.Clone());
            }

            foreach (var macro in Macros)
            {
                // Macros are rebuilt from their name, coordinates and search text, so only these
                // properties carry over to the copy.
                clone.Macros.Add(new TextMacro
                {
                    Name = macro.Name,
                    X1 = macro.X1,
                    Y1 = macro.Y1,
                    X2 = macro.X2,
                    Y2 = macro.Y2,
                    SearchText = macro.SearchText
                });
            }

            foreach (var kv in Metadata)
            {
                // Metadata keys and string values are copied into the clone's own dictionary.
                clone.Metadata[kv.Key] = kv.Value;
            }

            return clone;
        }
    }
}
