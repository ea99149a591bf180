using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PDFToolkit.Models;

namespace PDFToolkit.ViewModels;

/// <summary>
/// A synthetic group representing several departments at once, for
/// department pickers.
/// </summary>
public class MultiGroupChoice : ObservableObject
{
	public string Name => "Multiple departments";

	public ObservableCollection<GroupSelectionItem> Items { get; } = new();

	/// <summary>
	/// Lists every department, ticking those whose id is in selectedIds,
	/// or all of them when selectedIds is empty.
	/// </summary>
	public MultiGroupChoice(IEnumerable<EmployeeGroup> groups, ICollection<string> selectedIds)
	{
		foreach (var group in groups)
		{
			// An empty selectedIds ticks every department, so an empty selection cannot be
			// restored this way.
			var item = new GroupSelectionItem(
				group,
				selectedIds.Count == 0 || selectedIds.Contains(group.Id));
			// Each item is watched for ticking so the counts and header checkbox stay current.
			item.PropertyChanged += Item_PropertyChanged;
			Items.Add(item);
		}
	}

	/// <summary>The ticked departments, in list order.</summary>
	public List<EmployeeGroup> SelectedGroups =>
		Items.Where(i => i.IsSelected).Select(i => i.Group).ToList();

	public int SelectedCount => Items.Count(i => i.IsSelected);

	/// <summary>Headcount of the selected departments, summed.</summary>
	public int SelectedEmployeeCount =>
		Items.Where(i => i.IsSelected).Sum(i => i.Group.Members.Count);

	/// <summary>
	/// For example, "3 of 8 departments · 42 employees".
	/// </summary>
	public string SummaryText =>
		$"{SelectedCount} of {Items.Count} departments · {SelectedEmployeeCount} employees";

	/// <summary>Header checkbox: none ticked → false, some → null, all → true.
	/// Setting it ticks or clears every department.</summary>
	public bool? AllSelected
	{
		get
		{
			var count = SelectedCount;
			if (count == 0) return false;
			// Null is the indeterminate state: some, but not all, ticked.
			return count == Items.Count ? true : null;
		}
		set
		{
			// Both true and null (the indeterminate state) tick everything; only false clears.
			var on = value != false;
			// Suppresses one refresh per item while the loop runs; a single refresh follows.
			_updatingAll = true;
			foreach (var item in Items) item.IsSelected = on;
			_updatingAll = false;
			Refresh();
		}
	}

	private bool _updatingAll;

	private void Item_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (!_updatingAll && e.PropertyName == nameof(GroupSelectionItem.IsSelected)) Refresh();
	}

	private void Refresh()
	{
		OnPropertyChanged(nameof(AllSelected));
		OnPropertyChanged(nameof(SelectedCount));
		OnPropertyChanged(nameof(SelectedEmployeeCount));
		OnPropertyChanged(nameof(SummaryText));
	}
}
