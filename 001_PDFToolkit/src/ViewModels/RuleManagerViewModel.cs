/*
 * Drives a WPF rule manager that shows two kinds of items, rule definitions and employee group
 * rules, in one combined list bound to Items. Rules and Groups are the source collections, and
 * each change to either is followed by RebuildItems, which recreates Items and restores a chosen
 * selection. SelectedItem is the single user selection; its change handler splits it into
 * SelectedRule or SelectedGroup, and each selection-based command checks SelectedGroup first, then
 * SelectedRule. Rules are persisted asynchronously through RuleStorageService, groups mostly
 * synchronously through EmployeeGroupStorageService. Most failures are logged and shown in a
 * message box, while toggle saves are only logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;
using PDFToolkit.Views;

namespace PDFToolkit.ViewModels
{
    /// <summary>
    /// ViewModel for Rule Manager
    /// </summary>
    public partial class RuleManagerViewModel : ObservableObject
    {
        private readonly RuleStorageService _ruleStorage;
        /// <summary>
        /// Group persistence; apart from LoadGroupsAsync, every group call in this class (save,
        /// delete, export, import) is synchronous.
        /// </summary>
        private readonly EmployeeGroupStorageService _groupStorage = new EmployeeGroupStorageService();
        private readonly Logger _logger = Logger.Instance;

        [ObservableProperty]
        private ObservableCollection<RuleDefinition> _rules = new();
        [ObservableProperty]
        private ObservableCollection<EmployeeGroup> _groups = new();
        /// <summary>
        /// Holds RuleDefinition and EmployeeGroup instances mixed as object; it is replaced
        /// wholesale by RebuildItems rather than edited in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<object> _items = new();
        [ObservableProperty]
        private RuleDefinition? _selectedRule;

        [ObservableProperty]
        private EmployeeGroup? _selectedGroup;

        /// <summary>
        /// Each change re-queries CanExecute for these five commands; all of them use
        /// CanEditOrDeleteRule, so they are enabled whenever anything is selected.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditRuleCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteRuleCommand))]
        [NotifyCanExecuteChangedFor(nameof(DuplicateRuleCommand))]
        [NotifyCanExecuteChangedFor(nameof(ExportRuleCommand))]
        [NotifyCanExecuteChangedFor(nameof(ToggleRuleEnabledCommand))]
        private object? _selectedItem;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// Read only when a new rule is created, and applied only if the file exists at that
        /// moment.
        /// </summary>
        [ObservableProperty]
        private string? _defaultPdfPath;

        /// <summary>
        /// Human-readable counts for the current rules and groups, shown above the combined list.
        /// </summary>
        public string CountText =>
            $"{Rules.Count} rule{(Rules.Count == 1 ? "" : "s")} · {Groups.Count} group{(Groups.Count == 1 ? "" : "s")}";

        /// <summary>
        /// LoadRulesAsync is started without awaiting, so the constructor returns with empty
        /// collections that fill in later; its exceptions are caught inside it rather than lost.
        /// </summary>
        public RuleManagerViewModel()
        {
            _ruleStorage = new RuleStorageService();
            _ = LoadRulesAsync();
        }

        // The combined list binds to Items; rebuild it whenever Rules or Groups change
        // (and restore the given selection on the rebuilt collection).
        private void RebuildItems(object? select = null)
        {
            // Rules always come before groups, each sorted by name on its own; for example rules
            // "B" and "A" with group "0" give A, B, 0.
            Items = new ObservableCollection<object>(
                Rules.OrderBy(r => r.Name).Cast<object>().Concat(Groups.OrderBy(g => g.Name)));
            // Setting SelectedItem runs OnSelectedItemChanged, which fills SelectedRule or
            // SelectedGroup; passing null clears both. The new collection does not hold the old
            // selection, so this reapplies it.
            SelectedItem = select;
            // CountText is computed and gets no notification from the collections themselves, so
            // it is raised here.
            OnPropertyChanged(nameof(CountText));
        }

        [RelayCommand]
        private async Task LoadRulesAsync()
        {
            try
            {
                IsLoading = true;

                // Load from storage
                var rules = await _ruleStorage.LoadRulesAsync();
                // Runs only after the rule load succeeds, so a failed load leaves Rules untouched;
                // if the group load then fails, Rules is already refreshed but Groups and Items
                // keep their old contents.
                Rules.Clear();
                foreach (var rule in rules.OrderBy(r => r.Name))
                {
                    Rules.Add(rule);
                }

                var groups = await _groupStorage.LoadGroupsAsync();
                // Unlike Rules, which is refilled in place, Groups is replaced by a new collection
                // instance.
                Groups = new ObservableCollection<EmployeeGroup>(groups.OrderBy(g => g.Name));

                // No argument, so any selection is cleared after a reload.
                RebuildItems();

                _logger.Info($"Loaded {Rules.Count} rules");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to load rules: {ex.Message}", ex);
                AppMessage.Show($"Failed to load rules: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Reset even when loading fails, so the loading indicator never sticks.
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task CreateNewRuleAsync()
        {
            try
            {
                // Create new rule with default values
                var newRule = new RuleDefinition
                {
                    Name = "New Rule",
                    Description = "Enter description here",
                    CreatedDate = DateTime.Now,
                    ModifiedDate = DateTime.Now
                };

                // Set sample PDF from default if available
                if (!string.IsNullOrWhiteSpace(DefaultPdfPath) && System.IO.File.Exists(DefaultPdfPath))
                {
                    newRule.SamplePdfPath = DefaultPdfPath;
                }

                // Open rule editor
                var editor = new RuleEditorWindow(newRule);
                // Only an explicit true counts; cancel or close leaves newRule discarded and
                // nothing saved.
                if (editor.ShowDialog() == true)
                {
                    // Save the rule
                    await SaveRuleAsync(newRule);

                    // Add to collection
                    Rules.Add(newRule);
                    // Reached only after SaveRuleAsync succeeds; if it throws, the catch skips the
                    // add, so the list shows only saved rules. The new rule becomes the selection.
                    RebuildItems(newRule);

                    _logger.Success($"Created new rule: {newRule.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to create rule: {ex.Message}", ex);
                AppMessage.Show($"Failed to create rule: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteRule))]
        private async Task EditRuleAsync()
        {
            // Group rules are edited in the dedicated group editor window
            if (SelectedGroup != null)
            {
                // Checked first; OnSelectedItemChanged keeps SelectedGroup and SelectedRule from
                // both being set.
                EditGroupRule(SelectedGroup);
                return;
            }

            if (SelectedRule == null) return;

            try
            {
                // Open rule editor
                var editor = new RuleEditorWindow(SelectedRule);
                if (editor.ShowDialog() == true)
                {
                    // Save the updated rule
                    await SaveRuleAsync(SelectedRule);

                    // Items is not rebuilt after an edit, so a renamed rule keeps its old position
                    // until the next rebuild.
                    _logger.Success($"Updated rule: {SelectedRule.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to edit rule: {ex.Message}", ex);
                AppMessage.Show($"Failed to edit rule: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteRule))]
        private async Task DeleteRuleAsync()
        {
            if (SelectedGroup != null)
            {
                // Captured because RebuildItems clears SelectedItem and with it SelectedGroup, yet
                // the name is still needed for the log afterwards.
                var group = SelectedGroup;
                var result = AppMessage.Show(
                    $"Are you sure you want to delete the group rule '{group.Name}' ({group.Members.Count} employees)?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes) return;

                try
                {
                    // Storage is deleted first; if DeleteGroup throws, the group stays listed.
                    _groupStorage.DeleteGroup(group.Id);
                    Groups.Remove(group);
                    RebuildItems();
                    _logger.Success($"Deleted group rule: {group.Name}");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to delete rule: {ex.Message}", ex);
                    AppMessage.Show($"Failed to delete rule: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            if (SelectedRule == null) return;

            try
            {
                // Captured for the same reason as in the group branch: SelectedRule is null once
                // RebuildItems has run.
                var ruleName = SelectedRule.Name;
                var result = AppMessage.Show(
                    $"Are you sure you want to delete the rule '{ruleName}'?",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    await _ruleStorage.DeleteRuleAsync(SelectedRule.Id);
                    // Must run before RebuildItems, which clears SelectedItem and thereby
                    // SelectedRule.
                    Rules.Remove(SelectedRule);
                    RebuildItems();
                    _logger.Success($"Deleted rule: {ruleName}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to delete rule: {ex.Message}", ex);
                AppMessage.Show($"Failed to delete rule: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteRule))]
        private async Task DuplicateRuleAsync()
        {
            if (SelectedGroup != null)
            {
                try
                {
                    // Exact copy of the group rule
                    var copy = SelectedGroup.Clone(newId: true);
                    // Saved before being added; if SaveGroup throws, the copy is never listed.
                    _groupStorage.SaveGroup(copy);
                    Groups.Add(copy);
                    RebuildItems(copy);
                    _logger.Success($"Duplicated group rule: {copy.Name}");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to duplicate rule: {ex.Message}", ex);
                    AppMessage.Show($"Failed to duplicate rule: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            if (SelectedRule == null) return;

            try
            {
                // Clone the rule
                var duplicatedRule = SelectedRule.Clone();

                // Save first, so a copy that storage lacks is never listed
                await SaveRuleAsync(duplicatedRule);

                // Add to collection
                Rules.Add(duplicatedRule);
                // The duplicate, not the original, becomes the selection.
                RebuildItems(duplicatedRule);

                _logger.Success($"Duplicated rule: {duplicatedRule.Name}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to duplicate rule: {ex.Message}", ex);
                AppMessage.Show($"Failed to duplicate rule: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteRule))]
        private async Task ExportRuleAsync()
        {
            if (SelectedGroup != null)
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Group rule (*.json)|*.json",
                    FileName = $"{SelectedGroup.Name}.json",
                    DefaultExt = ".json"
                };

                // Cancelling the dialog does nothing; only the write itself is inside the try.
                if (saveDialog.ShowDialog() == true)
                {
                    try
                    {
                        _groupStorage.ExportGroup(SelectedGroup, saveDialog.FileName);
                        AppMessage.Show($"Group rule exported successfully to:\n{saveDialog.FileName}",
                            "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to export rule: {ex.Message}", ex);
                        AppMessage.Show($"Failed to export rule: {ex.Message}", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                return;
            }

            if (SelectedRule == null) return;

            try
            {
                // Show save file dialog
                var saveDialog = new SaveFileDialog
                {
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    FileName = $"{SelectedRule.Name}.json",
                    DefaultExt = ".json"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // Awaited before the success message, so a failed write goes to the catch and
                    // no success message is shown.
                    await _ruleStorage.ExportRuleAsync(SelectedRule, saveDialog.FileName);
                    AppMessage.Show($"Rule exported successfully to:\n{saveDialog.FileName}",
                        "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    _logger.Success($"Exported rule: {SelectedRule.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to export rule: {ex.Message}", ex);
                AppMessage.Show($"Failed to export rule: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task ImportRuleAsync()
        {
            try
            {
                var openDialog = new OpenFileDialog
                {
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    DefaultExt = ".json"
                };

                if (openDialog.ShowDialog() == true)
                {
                    // Peek at the file to decide whether it is a group rule export
                    var json = System.IO.File.ReadAllText(openDialog.FileName);
                    // A text check, not parsing: any occurrence of "Members" in quotes, in any
                    // letter case and anywhere in the file, routes it to group import.
                    if (json.Contains("\"Members\"", StringComparison.OrdinalIgnoreCase))
                    {
                        var group = _groupStorage.ImportGroup(openDialog.FileName);
                        // A null result is ignored silently, with no message to the user.
                        if (group != null)
                        {
                            Groups.Add(group);
                            RebuildItems(group);
                            AppMessage.Show($"Group rule imported successfully:\n{group.Name}",
                                "Import Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        // Returns even when the group import yields null, so the file is never
                        // retried as a rule.
                        return;
                    }

                    // The file is read a second time here, by the rule storage service.
                    var importedRule = await _ruleStorage.ImportRuleAsync(openDialog.FileName);

                    // As with groups, a null result shows no message.
                    if (importedRule != null)
                    {
                        Rules.Add(importedRule);
                        RebuildItems(importedRule);

                        AppMessage.Show($"Rule imported successfully:\n{importedRule.Name}",
                            "Import Success", MessageBoxButton.OK, MessageBoxImage.Information);

                        _logger.Success($"Imported rule: {importedRule.Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to import rule: {ex.Message}", ex);
                AppMessage.Show($"Failed to import rule: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditOrDeleteRule))]
        private async Task ToggleRuleEnabledAsync()
        {
            if (SelectedGroup != null)
            {
                // Flipped in memory first, then persisted; if the save fails, the flipped state
                // stays in memory and the error is only logged.
                SelectedGroup.IsEnabled = !SelectedGroup.IsEnabled;
                ToggleGroupFromCheckbox(SelectedGroup);
                return;
            }

            if (SelectedRule == null) return;

            await ToggleAndSave(SelectedRule);
        }

        /// <summary>
        /// Flip the enabled state on the model and persist the change
        /// </summary>
        private async Task ToggleAndSave(RuleDefinition rule)
        {
            try
            {
                // Flipped before saving; if SaveRuleAsync throws, the model keeps the new state,
                // the error is logged and no message is shown.
                rule.IsEnabled = !rule.IsEnabled;
                await SaveRuleAsync(rule);

                _logger.Info($"Rule '{rule.Name}' is now {(rule.IsEnabled ? "enabled" : "disabled")}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to toggle rule state: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Public method to handle checkbox toggle from XAML - persists the rule state
        /// </summary>
        public async Task ToggleRuleFromCheckbox(RuleDefinition rule)
        {
            try
            {
                // Unlike ToggleAndSave, IsEnabled is not flipped here; the value already on the
                // rule is saved as is.
                await SaveRuleAsync(rule);
                _logger.Info($"Rule '{rule.Name}' is now {(rule.IsEnabled ? "enabled" : "disabled")}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to save rule state: {ex.Message}", ex);
            }
        }

        private async Task SaveRuleAsync(RuleDefinition rule)
        {
            try
            {
                await _ruleStorage.SaveRuleAsync(rule);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to save rule: {ex.Message}", ex);
                // Rethrown so each caller's catch decides what the user sees; callers that log
                // will record the failure a second time.
                throw;
            }
        }

        private bool CanEditOrDeleteRule()
        {
            // The single guard for all five selection commands; create and import have no guard.
            return SelectedItem != null;
        }

        [RelayCommand]
        private void CreateNewGroupRule()
        {
            EditGroupRule(null);
        }

        /// <summary>
        /// Open the group rule editor (new group when null) and add/replace the result
        /// </summary>
        private void EditGroupRule(EmployeeGroup? group)
        {
            try
            {
                // Receives the current Rules and the names of existing groups; Owner is the first
                // open RuleManagerWindow, or null when none is open.
                var editor = new GroupRuleEditorWindow(group, Rules, Groups.Select(g => g.Name))
                {
                    Owner = Application.Current.Windows.OfType<RuleManagerWindow>().FirstOrDefault()
                };

                // Cancelling, or a dialog with no SavedGroup, leaves every collection unchanged.
                if (editor.ShowDialog() != true || editor.ViewModel.SavedGroup == null) return;

                var saved = editor.ViewModel.SavedGroup;
                // Groups are matched by Id; a match is replaced in place, otherwise the saved
                // group is appended. Only the in-memory list is updated here.
                var index = Groups.ToList().FindIndex(g => g.Id == saved.Id);
                if (index >= 0)
                {
                    // The saved instance replaces the old object at the same index.
                    Groups[index] = saved;     // Editing an existing group
                }
                else
                {
                    Groups.Add(saved);         // New group rule
                }

                RebuildItems(saved);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to open group rule editor: {ex.Message}", ex);
                AppMessage.Show($"Failed to open group rule editor: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Persist a group rule enabled/disabled state (checkbox toggle)
        /// </summary>
        public void ToggleGroupFromCheckbox(EmployeeGroup group)
        {
            try
            {
                _groupStorage.SaveGroup(group);
                _logger.Info($"Group rule '{group.Name}' is now {(group.IsEnabled ? "enabled" : "disabled")}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to save group rule state: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Selecting a rule or a group clears the other selection, so the action
        /// bar and commands target exactly one item of the combined list.
        /// </summary>
        partial void OnSelectedItemChanged(object? value)
        {
            // At most one cast succeeds; a null value or another type leaves both null.
            SelectedRule = value as RuleDefinition;
            SelectedGroup = value as EmployeeGroup;
        }

        partial void OnSearchTextChanged(string value)
        {
            // Only clearing the text reloads from storage, which also clears the selection;
            // non-empty text triggers nothing here.
            if (string.IsNullOrWhiteSpace(value))
            {
                _ = LoadRulesAsync();
            }
        }
    }
}
