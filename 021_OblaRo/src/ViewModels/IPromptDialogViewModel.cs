using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO.Enumeration;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models that represent dialog that prompts the user for a
/// value.
/// </summary>
public interface IPromptDialogViewModel : IDialogViewModel, IOkCancelCaptionConfig
{
    /// <summary>
    /// The prompt that describes the action to perform.
    /// </summary>
    string Prompt { get; set; }

    /// <summary>
    /// The value of the prompt field that comes after it, respectively.
    /// </summary>
    string FieldCaptionAfter { get; set; }

    /// <summary>
    /// The value in the text version of the prompt field.
    /// </summary>
    string Value { get; set; }

    /// <summary>
    /// Whether the dialog has a caption that is a "yes" option.
    /// </summary>
    bool IsYesOptionVisible { get; set; }

    /// <summary>
    /// Whether the dialog has a caption that is a "no" option.
    /// </summary>
    bool IsNoOptionVisible { get; set; }

    /// <summary>
    /// Whether the dialog has a caption that ia a "cancel" option.
    /// </summary>
    bool IsCancelOptionVisible { get; set; }
}
