using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels.IO;

/// <summary>
/// Import dialog for scripts.
/// </summary>
public interface IImportScriptsViewModel : IDialogViewModel
{
	#region Properties
	/// <summary>
	/// Gets or sets the import format.
	/// </summary>
	ImportFormat Format { get; set; }

	/// <summary>
	/// Gets or sets the list of import files.
	/// </summary>
	IReadOnlyArray<string> Paths { get; set; }

	/// <summary>
	/// Gets or sets the import parent.
	/// </summary>
	IParentRecord ImportParent { get; set; }

	/// <summary>
	/// Gets or sets the original list ID.
	/// </summary>
	string OriginalListID { get; set; }

	/// <summary>
	/// Gets or sets the new list ID.
	/// </summary>
	string NewListID { get; set; }

	/// <summary>
	/// Gets or sets the new list name.
	/// </summary>
	string NewListName { get; set; }

	/// <summary>
	/// Gets or sets whether the new list ID should be applied to all wildcarded list IDs.
	/// </summary>
	bool ApplyToAllExistingIDs { get; set; }

	/// <summary>
	/// Gets or sets whether to create a new list.
	/// </summary>
	[Obsolete("Use Mode instead")]
	bool CreateNewList { get; set; }

	/// <summary>
	/// Gets or sets whether to update existing records.
	/// </summary>
	[Obsolete("Use Mode instead")]
	bool UpdateExistingRecords { get; set; }

	/// <summary>
	/// Gets or sets whether to backup data before updating.
	/// </summary>
	bool BackupBeforeUpdating { get; set; }
	#endregion
}

/// <summary>
/// A single choice that takes the place of the obsolete CreateNewList and UpdateExistingRecords
/// flags, so both cannot be set at once.
/// </summary>
public enum ImportScriptMode
{
	/// <summary>
	/// First member with no explicit value, so it is zero and the default of an unset
	/// ImportScriptMode.
	/// </summary>
	CreateNew,
	UpdateExisting
}
