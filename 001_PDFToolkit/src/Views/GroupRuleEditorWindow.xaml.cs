using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using PDFToolkit.Models;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views;

/// <summary>
/// Editor for one group rule. The view model decides when the window closes; closing it any
/// other way asks the view model to confirm discarding the edits.
/// </summary>
public partial class GroupRuleEditorWindow : Window
{
    private bool _closingFromViewModel;

    public GroupRuleEditorViewModel ViewModel { get; }

    public GroupRuleEditorWindow(EmployeeGroup group, IEnumerable<RuleDefinition> rules,
        IEnumerable<string> existingGroupNames)
    {
        InitializeComponent();
        ViewModel = new GroupRuleEditorViewModel(group, rules, existingGroupNames);
        DataContext = ViewModel;
        ViewModel.RequestClose += saved =>
        {
            _closingFromViewModel = true;
            // Setting DialogResult closes a modal window, so the flag must be set before it to
            // reach OnClosing.
            DialogResult = saved;
        };

        if (ViewModel.IsNew)
            Loaded += (_, _) => NameBox.Focus();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only a save requested by the view model closes without asking; a cancel from it, the
        // close box or Escape all go through ConfirmDiscard.
        if (!(_closingFromViewModel && DialogResult == true) && !ViewModel.ConfirmDiscard())
        {
            e.Cancel = true;
            // Reset so a later close after a declined discard asks again instead of being taken
            // for the view model's.
            _closingFromViewModel = false;
        }
        base.OnClosing(e);
    }
}
