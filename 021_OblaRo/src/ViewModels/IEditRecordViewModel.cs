using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that enables the user to create or modify a record.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface IEditRecordViewModel : IDialogViewModel
{
	/// <summary>
	/// A text prompt for the user about the record's edit operation.
	/// </summary>
	string Prompt { get; set; }

	/// <summary>
	/// The record being created or modified.
	/// </summary>
	ICaseRecord Record { get; set; }

	/// <summary>
	/// Whether the record's ID property can be edited.
	/// </summary>
	public bool IsIdVisible { get; }

	/// <summary>
	/// Whether the record's name property can be edited.
	/// </summary>
	public bool IsNameVisible { get; }

	/// <summary>
	/// Whether the record's Bates Number property can be edited.
	/// </summary>
	public bool IsBatesNumberVisible { get; }

	/// <summary>
	/// Whether the record's name can have the same value as any others in the collection represeting
	/// all of the records in the case.
	/// </summary>
	bool IsNameConflictAllowed { get; set; }

	/// <summary>
	/// Whether the record must have a non-empty and non-whitespace value for its name property.
	/// </summary>
	bool IsNameRequired { get; set; }

	/// <summary>
	/// Whether the record's name has the same value as any others in the collection representing
	/// all of the records in the case.
	/// </summary>
	bool HasConflictWithName { get; set; }

	/// <summary>
	/// Whether the record's ID has the same value as any others in the collection representing
	/// all of the records in the case.
	/// </summary>
	bool HasConflictWithID { get; set; }

	/// <summary>
	/// The collection of all of the names of the other records in the case.
	/// </summary>
	/// <remarks>A value's index corresponds to those of its coresponding <see cref="DisallowedIds"/> property at the same index.</remarks>
	IReadOnlyArray<string> DisallowedNames { get; set; }

	/// <summary>
	/// The collection of all the IDs of the other records in the case.
	/// </summary>
	/// <remarks>A value's index corresponds to those of its coresponding <see cref="DisallowedNames"/> property at the same index.</remarks>
	IReadOnlyArray<string> DisallowedIds { get; set; }
}
