using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that presents the user with an End User License Agreement (EULA).
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface IEulaViewModel : IDialogViewModel
{
    /// <summary>
    /// The URI of the EULA to present.
    /// </summary>
    Uri? EulaUri { get; set; }

	/// <summary>
	/// Whether the user has responded to the EULA.
	/// </summary>
	bool HasResponded { get; }

	/// <summary>
	/// The user applicant's choice of accepting the EULA.
	/// </summary>
	public bool Agrees { get; set; }

	/// <summary>
	/// The user applicant's choice of declining the EULA.
	/// </summary>
	public bool DoesNotAgree { get; set; }
}
