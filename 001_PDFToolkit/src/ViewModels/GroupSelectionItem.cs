/*
 * Pairs one department with an observable tick flag, so a picker can track which departments are
 * chosen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PDFToolkit.Models;

namespace PDFToolkit.ViewModels;

/// <summary>One department with a selection checkbox.</summary>
public partial class GroupSelectionItem : ObservableObject
{
    public EmployeeGroup Group { get; }
    [ObservableProperty] private bool _isSelected;

    public GroupSelectionItem(EmployeeGroup group, bool isSelected)
    {
        Group = group;
        // Assigning the field directly raises no change notification during construction.
        _isSelected = isSelected;
    }
}
