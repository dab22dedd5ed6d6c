namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model for a message box.
/// </summary>
public interface IMessageBoxViewModel : IMessageBoxConfig, IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
    /// <summary>
    /// Configures the view-model of the dialog to reflect what the message box should look
    /// like and what it should do.
    /// </summary>
    /// <param name="config">The configuration settings to set in this view-model.</param>
    void Configure(IMessageBoxConfig config);

    /// <summary>
    /// Whether the "Apply to All" check box is shown, for a question asked once for each of many items.
    /// </summary>
    bool IsApplyToAllVisible { get; set; }

    /// <summary>
    /// Whether the answer given applies to the remaining items as well.
    /// </summary>
    bool ApplyToAll { get; set; }

    /// <summary>
    /// The label of the "Apply to All" check box.
    /// </summary>
    string ApplyToAllCaption { get; set; }

    /// <summary>
    /// Whether the dialog shows a progress bar while work runs.
    /// </summary>
    bool ProgressBarVisible { get; set; }

    /// <summary>
    /// Configures the view-model of the dialog to reflect what the message box should look
    /// like and what it should do.
    /// </summary>
    /// <param name="message">The message contained in the message box.</param>
    /// <param name="title">The caption containing the title of the message box.</param>
    /// <param name="yesCaption">The label of the "yes" button.</param>
    /// <param name="noCaption">The label of the "no" button.</param>
    /// <param name="cancelCaption">The label of the "cancel" button.</param>
    void Configure(string message, string? title = null, string? yesCaption = null, string? noCaption = null, string? cancelCaption = null);

    /// <summary>
    /// Configures the view-model, then shows the message box dialog.
    /// </summary>
    /// <param name="message">The message contained in the message box.</param>
    /// <param name="title">The caption containing the title of the message box.</param>
    /// <param name="yesCaption">The label of the "yes" button.</param>
    /// <param name="noCaption">The label of the "no" button.</param>
    /// <param name="cancelCaption">The label of the "cancel" button.</param>
    /// <param name="buttonOrder">Determines which button is displayed first.</param>
    Task<DialogResult> ShowDialog(string message, string? title = null, string? yesCaption = null, string? noCaption = null, string? cancelCaption = null, MessageBoxButtonOrder buttonOrder = MessageBoxButtonOrder.OkFirst);

    /// <summary>
    /// Runs the work contained in the action, displaying a progress
    /// bar as a modal view to indicate that work is taking place in the background.
    /// </summary>
    /// <param name="action">The action to execute.</param>
    /// <param name="doNotAutoHideButtons">
    /// Optionally, block the dialog box from hiding itself when work completes. 
    /// This allows the caller to show the dialog box, and continue update 
    /// the state of the progress bar endlessly. However, the caller is 
    /// expected to be responsible to hide the dialog box via the
    /// ITransitionalViewModel interface once complete.
    /// </param>
    /// <returns>A task that completes when execution has completed.</returns>
    Task ShowUntilCompleted(Action action, bool doNotAutoHideButtons = false);

    /// <summary>
    /// Runs the work contained in the task, displaying a progress bar as a modal view
    /// to indicate that work is taking place in the background.
    /// </summary>
    /// <param name="task">The task to await.</param>
    /// <param name="doNotAutoHideButtons">
    /// Optionally, block the dialog box from hiding itself when work completes.
    /// This allows the caller to show the dialog box, and continue update
    /// the state of the progress bar endlessly. However, the caller is
    /// expected to be responsible to hide the dialog box via the
    /// ITransitionalViewModel interface once complete.
    /// </param>
    /// <returns>A task that completes when execution has completed.</returns>
    Task ShowUntilCompleted(Task task, bool doNotAutoHideButtons = false);
} // interface IMessageBoxViewModel
