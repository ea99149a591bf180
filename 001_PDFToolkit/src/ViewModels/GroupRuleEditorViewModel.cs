/*
 * Backs a dialog that edits one employee group rule on a clone of the group it is given, or on a
 * fresh group with a random palette colour, so the caller's object is left alone. The constructor
 * builds the detection choices and subscribes to changes on the group, its member list and each
 * member. Any such change sets IsDirty and recomputes the counts and the filename preview. Pasted
 * text and imported files both pass through AddBulkMembers, which skips duplicate keys. Save
 * validates the group and stores a further clone, exposes it as SavedGroup, and raises
 * RequestClose with true; Cancel raises it with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;

namespace PDFToolkit.ViewModels
{
    /// <summary>One selectable detection rule. An empty id means every page is one payslip.</summary>
    public class DetectionOption
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>A one-line explanation shown under the combo box.</summary>
        public string Hint { get; set; } = string.Empty;
    }

    public partial class GroupRuleEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Colours offered for a group; a new group starts with one picked at random.
        /// </summary>
        public static readonly string[] Palette = { "#3F51B5", "#009688", "#E91E63", "#FF9800", "#673AB7", "#607D8B" };

        /// <summary>
        /// Names of the other groups, compared case-insensitively, used by Save to reject a clash;
        /// the edited group's own original name is left out so that keeping it is allowed.
        /// </summary>
        private readonly HashSet<string> _otherGroupNames;
        private readonly EmployeeGroupStorageService _storage = new EmployeeGroupStorageService();
        private readonly Logger _logger = Logger.Instance;

        /// <summary>
        /// Working copy bound by the view; edits land here, never on the object passed to the
        /// constructor.
        /// </summary>
        public EmployeeGroup Group { get; }

        public bool IsNew { get; }

        public string WindowTitle => IsNew ? "New Group Rule" : "Edit Group Rule";

        public ObservableCollection<DetectionOption> DetectionOptions { get; } = new ObservableCollection<DetectionOption>();

        [ObservableProperty]
        private DetectionOption? _selectedDetectionOption;

        public ICollectionView MembersView { get; }

        [ObservableProperty]
        private string _memberSearchText = string.Empty;

        [ObservableProperty]
        private string _bulkInputText = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BulkNumbersAreEmployeeNumbers))]
        private bool _bulkNumbersAreIds = true;

        /// <summary>
        /// Inverse of BulkNumbersAreIds so two radio buttons can bind to one flag; the
        /// NotifyPropertyChangedFor attribute raises this property's change when the flag changes.
        /// </summary>
        public bool BulkNumbersAreEmployeeNumbers
        {
            get => !BulkNumbersAreIds;
            set => BulkNumbersAreIds = !value;
        }

        [ObservableProperty]
        private string _bulkResultMessage = string.Empty;

        [ObservableProperty]
        private bool _isDirty;

        [ObservableProperty]
        private string _filenamePreview = string.Empty;

        /// <summary>
        /// The setter ignores false because an unchecked radio button sends false, and only the
        /// checked one may write the mode; the change notices are raised by Group_PropertyChanged
        /// when OutputMode changes.
        /// </summary>
        public bool OutputSingleFile
        {
            get => Group.OutputMode == GroupOutputMode.SingleFile;
            set { if (value) Group.OutputMode = GroupOutputMode.SingleFile; }
        }

        public bool OutputPerEmployee
        {
            get => Group.OutputMode == GroupOutputMode.FilePerEmployee;
            set { if (value) Group.OutputMode = GroupOutputMode.FilePerEmployee; }
        }

        public int MemberCount => Group.Members.Count;

        /// <summary>
        /// Blank or whitespace-only values count as missing.
        /// </summary>
        public int MembersWithId => Group.Members.Count(m => !string.IsNullOrWhiteSpace(m.IdentityNumber));

        public int MembersWithEmployeeNumber => Group.Members.Count(m => !string.IsNullOrWhiteSpace(m.EmployeeNumber));

        /// <summary>The stored copy after a successful save.</summary>
        public EmployeeGroup? SavedGroup { get; private set; }

        /// <summary>
        /// Asks the view to close: true after a successful save, false on cancel.
        /// </summary>
        public event Action<bool>? RequestClose;

        public GroupRuleEditorViewModel(EmployeeGroup? group, IEnumerable<RuleDefinition> rules, IEnumerable<string> existingGroupNames)
        {
            IsNew = group == null;
            Group = group?.Clone() ?? new EmployeeGroup
            {
                Name = string.Empty,
                Color = Palette[new Random().Next(Palette.Length)]
            };

            // Example: existing names "Sales" and "HR" while editing "hr" leaves only "Sales" in
            // the set.
            _otherGroupNames = new HashSet<string>(
                existingGroupNames.Where(n => !n.Equals(group?.Name, StringComparison.OrdinalIgnoreCase)),
                StringComparer.OrdinalIgnoreCase);

            // The first option has an empty Id, which stands for one payslip per page.
            DetectionOptions.Add(new DetectionOption
            {
                Name = "Each page is one payslip",
                Hint = "Use when every employee's payslip fits on a single page"
            });
            foreach (var rule in rules.OrderBy(r => r.Name))
            {
                DetectionOptions.Add(new DetectionOption { Id = rule.Id, Name = rule.Name, Hint = "Splitting rule" });
            }

            // Falls back to the first option when the group's rule id matches no listed rule; the
            // setter writes the chosen option's Id back into the group, before the change handlers
            // below are attached.
            SelectedDetectionOption = DetectionOptions.FirstOrDefault(o => o.Id == Group.DetectionRuleId) ?? DetectionOptions[0];

            // The default view wraps Group.Members, and FilterMember is applied whenever
            // MembersView is refreshed.
            MembersView = CollectionViewSource.GetDefaultView(Group.Members);
            MembersView.Filter = FilterMember;

            Group.PropertyChanged += Group_PropertyChanged;
            Group.Members.CollectionChanged += Members_CollectionChanged;
            // Existing members are subscribed here; later additions are subscribed in
            // Members_CollectionChanged.
            foreach (var member in Group.Members)
                member.PropertyChanged += Member_PropertyChanged;

            RefreshStats();
            // Resets IsDirty so that setup work in the constructor does not count as an edit.
            IsDirty = false;
        }

        /// <summary>
        /// An empty search or a non-member item passes; otherwise the trimmed query is matched
        /// case-insensitively as a substring of the name, ID or employee number, so "15" matches
        /// employee number "1520".
        /// </summary>
        private bool FilterMember(object obj)
        {
            if (string.IsNullOrWhiteSpace(MemberSearchText) || obj is not GroupMember member)
                return true;

            var query = MemberSearchText.Trim();
            return member.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || member.IdentityNumber.Contains(query, StringComparison.OrdinalIgnoreCase)
                || member.EmployeeNumber.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        private void Group_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes to DisplayName neither mark the rule dirty nor refresh the stats.
            if (e.PropertyName == "DisplayName") return;

            // The two radio properties read OutputMode, so both must be re-announced when it
            // changes.
            if (e.PropertyName == "OutputMode")
            {
                OnPropertyChanged(nameof(OutputSingleFile));
                OnPropertyChanged(nameof(OutputPerEmployee));
            }

            IsDirty = true;
            RefreshStats();
        }

        /// <summary>
        /// Subscriptions follow the items listed as added or removed, so member edits keep marking
        /// the rule dirty.
        /// </summary>
        private void Members_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (GroupMember member in e.NewItems)
                    member.PropertyChanged += Member_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (GroupMember member in e.OldItems)
                    member.PropertyChanged -= Member_PropertyChanged;
            }

            IsDirty = true;
            RefreshStats();
        }

        private void Member_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            IsDirty = true;
            RefreshStats();
        }

        /// <summary>
        /// The preview fills the pattern from the first member and uses fixed sample values for
        /// blank fields; {splitname} and {part} always become "payslip" and "001". Replacement is
        /// case-insensitive, so for pattern "{group}_{EMPNO}", group "Finance" and a first member
        /// with employee number "77" the result is "Finance_77.pdf".
        /// </summary>
        private void RefreshStats()
        {
            OnPropertyChanged(nameof(MemberCount));
            OnPropertyChanged(nameof(MembersWithId));
            OnPropertyChanged(nameof(MembersWithEmployeeNumber));

            var sample = Group.Members.FirstOrDefault();
            // A blank pattern falls back to EmployeeGroup.DefaultFilenamePattern.
            var pattern = string.IsNullOrWhiteSpace(Group.FilenamePattern) ? EmployeeGroup.DefaultFilenamePattern : Group.FilenamePattern;
            var groupName = string.IsNullOrWhiteSpace(Group.Name) ? "الدائرة" : Group.Name;

            FilenamePreview = pattern
                .Replace("{name}", string.IsNullOrWhiteSpace(sample?.Name) ? "أحمد محمد" : sample.Name, StringComparison.OrdinalIgnoreCase)
                .Replace("{group}", groupName, StringComparison.OrdinalIgnoreCase)
                .Replace("{id}", string.IsNullOrWhiteSpace(sample?.IdentityNumber) ? "401234567" : sample.IdentityNumber, StringComparison.OrdinalIgnoreCase)
                .Replace("{empno}", string.IsNullOrWhiteSpace(sample?.EmployeeNumber) ? "1520" : sample.EmployeeNumber, StringComparison.OrdinalIgnoreCase)
                .Replace("{splitname}", "payslip", StringComparison.OrdinalIgnoreCase)
                .Replace("{part}", "001", StringComparison.OrdinalIgnoreCase)
                + ".pdf";
        }

        /// <summary>
        /// A null selection stores an empty id, the same as the one-page-per-payslip option.
        /// </summary>
        partial void OnSelectedDetectionOptionChanged(DetectionOption? value) => Group.DetectionRuleId = value?.Id ?? string.Empty;

        /// <summary>Refresh the filtered employee roster.</summary>
        partial void OnMemberSearchTextChanged(string value) => MembersView.Refresh();

        [RelayCommand]
        private void AddBulkMembers()
        {
            // When nothing parses, the message is shown and the pasted text is kept so it can be
            // corrected.
            var parsed = EmployeeGroupStorageService.ParseMembers(BulkInputText, BulkNumbersAreIds);
            if (parsed.Count == 0)
            {
                BulkResultMessage = Loc.T("No numbers found — paste one number per line.");
                return;
            }

            // The keys from GetKeys for every current member; a parsed member is skipped if any of
            // its keys is already here.
            var existing = new HashSet<string>(Group.Members.SelectMany(m => m.GetKeys()));
            int added = 0, skipped = 0;
            foreach (var m in parsed)
            {
                var keys = m.GetKeys().ToList();
                if (keys.Any(existing.Contains)) { skipped++; continue; }     // duplicate by ID or employee number
                Group.Members.Add(m);
                // Adding the new keys also catches repeats within the same paste; pasting 1, 2, 1
                // into a group that already holds 2 gives added 1, skipped 2.
                foreach (var k in keys) existing.Add(k);
                added++;
            }

            BulkResultMessage = skipped > 0
                ? Loc.T("✓ Added {0} · skipped {1} duplicates", added, skipped)
                : Loc.T("✓ Added {0} employees", added);
            // Input is cleared only after at least one member was parsed.
            BulkInputText = string.Empty;
        }

        [RelayCommand]
        private void ImportMembersFromFile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = Loc.T("Text / CSV (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*"),
                Title = "Import employees (one per line: ID, employee number, name)"
            };
            // Closing the dialog without a file leaves everything unchanged.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Normalise CSV/TSV columns by merging them into the bulk editor
                BulkInputText = string.Join(Environment.NewLine, File.ReadAllLines(dlg.FileName).Select(l => l.Replace(',', '\t').Replace(';', '\t')));
                AddBulkMembers();
            }
            catch (Exception ex)
            {
                // Errors from reading the file and from AddBulkMembers both end up in this dialog.
                AppMessage.Show("Failed to read file: " + ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void RemoveMember(object? item)
        {
            // Non-member parameters are ignored; removing a member raises CollectionChanged, which
            // marks the rule dirty.
            if (item is GroupMember m)
            {
                Group.Members.Remove(m);
            }
        }

        [RelayCommand]
        private void ClearMembers()
        {
            // An empty list returns without asking for confirmation.
            if (Group.Members.Count == 0) return;
            if (AppMessage.Show($"Remove all {Group.Members.Count} employees?",
                    "Clear Employees", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Group.Members.Clear();
            }
        }

        [RelayCommand]
        private void SetColor(string? color)
        {
            if (!string.IsNullOrWhiteSpace(color)) Group.Color = color;
        }

        [RelayCommand]
        private void InsertPlaceholder(string? placeholder)
        {
            // The placeholder is always appended to the end of the pattern.
            if (!string.IsNullOrWhiteSpace(placeholder)) Group.FilenamePattern += placeholder;
        }

        [RelayCommand]
        private void Save()
        {
            // The name is trimmed before validation so the duplicate check below compares the
            // trimmed name.
            Group.Name = Group.Name.Trim();

            // Drop rows left completely empty (nothing typed)
            foreach (var blank in Group.Members.Where(m => !m.GetKeys().Any() && string.IsNullOrWhiteSpace(m.Name)).ToList())
                Group.Members.Remove(blank);

            var (valid, errors) = Group.Validate();

            // Validate cannot see the other groups, so the name clash is added to its result here.
            if (_otherGroupNames.Contains(Group.Name))
            {
                valid = false;
                errors.Add("A group named \"" + Group.Name + "\" already exists");
            }

            if (!valid)
            {
                AppMessage.Show(string.Join("\n", errors.Select(e => "• " + e)), "Cannot Save Group Rule",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Stores a second clone so that later edits to Group cannot change SavedGroup.
                var saved = Group.Clone(); // store a detached snapshot
                _storage.SaveGroup(saved);

                SavedGroup = saved;
                IsDirty = false;
                _logger.Success($"Saved group rule '{saved.Name}' with {saved.Members.Count} employees");
                RequestClose?.Invoke(true);
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and IsDirty keeps its value.
                AppMessage.Show("Failed to save: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(false);
        }

        /// <summary>Ask before throwing away edits; returns true if the window may close.</summary>
        public bool ConfirmDiscard()
        {
            // A rule with no unsaved edits may close without a prompt; otherwise the user's Yes
            // decides.
            if (!IsDirty) return true;
            return AppMessage.Show("Discard your changes to this group rule?", "Unsaved Changes",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}
