using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Logging;
using System;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models that represent dialog that prompts the user for a timecode value.
/// </summary>
public interface ITimecodePromptDialogViewModel : IPromptDialogViewModel
{
    /// <summary>
    /// The maximum allowed value of the dialog.
    /// </summary>
    TimeSpan Maximum { get; set; }

    /// <summary>
    /// The minimum allowed value of the dialog.
    /// </summary>
    TimeSpan Minimum { get; set; }

    /// <summary>
    /// The timecode value.
    /// </summary>
    TimeSpan TimecodeValue { get; set; }
}
