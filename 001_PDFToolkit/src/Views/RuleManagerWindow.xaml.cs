/*
 * Code-behind that forwards rule manager grid events to the RuleManagerViewModel held in
 * DataContext. A row double-click runs the edit command when an item is selected. A checkbox
 * change goes to a rule toggle or a group toggle, depending on what the checkbox is bound to.
 * Changes are ignored until the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDFToolkit.Models;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views;

public partial class RuleManagerWindow : Window
{
    /// <summary>
    /// Stays true until Loaded fires, so Changed events raised while bindings set the initial
    /// checkbox states do not toggle anything.
    /// </summary>
    private bool _isInitializing = true;

    public RuleManagerWindow()
    {
        InitializeComponent();
        Loaded += (s, e) => _isInitializing = false;
    }

    private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is RuleManagerViewModel vm && vm.SelectedItem != null)
        {
            vm.EditRuleCommand.Execute(null);
        }
    }

    private async void RuleCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        if (DataContext is not RuleManagerViewModel vm || sender is not CheckBox cb)
            return;

        // The rule toggle is asynchronous and awaited; the group toggle is synchronous.
        if (cb.DataContext is RuleDefinition rule)
        {
            await vm.ToggleRuleFromCheckbox(rule);
        }
        else if (cb.DataContext is EmployeeGroup group)
        {
            vm.ToggleGroupFromCheckbox(group);
        }
    }
}
