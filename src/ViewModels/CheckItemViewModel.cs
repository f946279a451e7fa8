namespace VelroRo.Markdone.App.ViewModels;

using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Models;
using Details;

/// <summary>
/// A single checkbox item, along with any nested checklist or note text
/// that sits underneath it in the source document.
/// </summary>
public sealed partial class CheckItemViewModel : ViewModelBase {

	/// <summary>
	/// Passed down to nested checklists too, so one handler hears every tick in the tree.
	/// </summary>
	private readonly Action<CheckItemViewModel, bool>? _checkedChanged;

	public CheckItemViewModel(ChecklistItem item, Action<CheckItemViewModel, bool>? checkedChanged = null, Func<ChecklistItem, bool>? isChecked = null) {
		Item = item;
		_checkedChanged = checkedChanged;
		// Writes the backing field, so construction never raises the change callback. A given
		// lookup takes precedence over the tick parsed from the document.
		_isChecked = isChecked?.Invoke(item) ?? item.Checked;
		Content = item.Content;

		foreach (var detail in item.Details) {
			// Detail kinds not listed here are dropped. Nested lists get the same callback and
			// lookup as their parent.
			ViewModelBase? vm = detail switch {
				TextDetail e => new TextDetailViewModel(e.Spans),
				CodeDetail e => new CodeDetailViewModel(e.Text, e.Language),
				HeadingDetail e => new HeadingDetailViewModel(e.Text, e.Level),
				ListDetail e => new ChecklistViewModel(e.Items, checkedChanged, isChecked),
				_ => null,
			};
			if (vm is not null) Details.Add(vm);
		}
	}

	public ObservableCollection<ViewModelBase> Details { get; } = [];

	public ChecklistItem Item { get; }

	public IReadOnlyList<MarkdownSpan> Content { get; }

	/// <summary>
	/// Raises no change notification, so it reflects Details as the constructor filled it.
	/// </summary>
	public bool HasDetails => Details.Count > 0;

	/// <summary>
	/// Details are shown while the item is being worked on, and hidden once it
	/// is ticked - a code block or table is no longer meaningful for an item
	/// that is already done, and only takes space away from the work still left.
	/// </summary>
	public bool AreDetailsVisible => HasDetails && !IsChecked;

	/// <summary>Details that are currently hidden because the item is ticked.</summary>
	public bool HasHiddenDetails => HasDetails && IsChecked;

	public bool IsCheckable => Item.IsCheckable;

	/// <summary>
	/// Checkable items nested one level deeper, in document order. Markdone's
	/// checklist is flat, but a document can structure it with indentation;
	/// this is how the palette reaches those nested tasks.
	/// </summary>
	public IEnumerable<CheckItemViewModel> NestedTasks {
		// Lazy; the tree is walked again on every enumeration.
		get {
			foreach (ViewModelBase detail in Details)
				if (detail is ChecklistViewModel list)
					foreach (CheckItemViewModel task in list.AllTasks)
						yield return task;
		}
	}

	/// <summary>
	/// Bound to the checkbox via TwoWay so the Document can be saved.
	/// </summary>
	[ObservableProperty]
	private bool _isChecked;

	/// <summary>
	/// Both visibility flags derive from IsChecked and must be raised with it. The callback runs
	/// after the new value is stored.
	/// </summary>
	partial void OnIsCheckedChanged(bool value) {
		OnPropertyChanged(nameof(AreDetailsVisible));
		OnPropertyChanged(nameof(HasHiddenDetails));
		_checkedChanged?.Invoke(this, value);
	}

}
