namespace VelroRo.Markdone.App.ViewModels;

using System.Collections.ObjectModel;
using Models;

/// <summary>
/// Each item hands the same callback and lookup to its own nested lists.
/// </summary>
public sealed class ChecklistViewModel : ViewModelBase {

	public ChecklistViewModel(IReadOnlyList<ChecklistItem> items, Action<CheckItemViewModel, bool>? checkedChanged = null, Func<ChecklistItem, bool>? isChecked = null) {
		foreach (ChecklistItem? item in items)
			Items.Add(new(item, checkedChanged, isChecked));

	}

	public ObservableCollection<CheckItemViewModel> Items { get; } = [];

	/// <summary>
	/// Every checkable item in the tree, including items nested under other
	/// checklists, in document order.
	/// </summary>
	public IEnumerable<CheckItemViewModel> AllTasks {
		get {
			// A parent comes before its nested tasks, keeping document order. A non-checkable
			// parent is skipped, but its children are still visited.
			foreach (CheckItemViewModel item in Items) {
				if (item.IsCheckable) yield return item;
				foreach (CheckItemViewModel nested in item.NestedTasks)
					yield return nested;
			}
		}
	}

}
