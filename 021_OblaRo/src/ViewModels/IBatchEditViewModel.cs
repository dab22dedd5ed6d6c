using OblaRo.Data;
using OblaRo.Collections;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model for the batch edit dialog.
/// </summary>
public interface IBatchEditViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
    /// <summary>
    /// Gets or sets a value indicating whether to suppress the validity of editable ID fields.
    /// </summary>
    bool SuppressIDValidation { get; set; }

    /// <summary>
    /// Gets or sets the field being edited in the batch edit dialog.
    /// </summary>
    IValueProvider<string> Field { get; set; }

    /// <summary>
    /// Gets or sets the collection of items to be edited.
    /// </summary>
    IReadOnlyArray<object> Items { get; set; }

} // interface IBatchEditViewModel
