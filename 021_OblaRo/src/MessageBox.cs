/*
 * Builds MessageBoxConfig objects for common dialogs, all through Create, which turns each
 * optional caption into a button's visibility. Info and Warning show only the confirming button,
 * Question adds a no button, and the WithCancel variants add a cancel button instead, with their
 * second caption labelling it. CopyTo moves every setting from one config onto another.
 */
using OblaRo.ViewModels;

namespace OblaRo;

/// <summary>
/// Builds the usual message box configurations. A null caption leaves that button hidden, except
/// that the confirming button is always shown.
/// </summary>
public static class MessageBox
{
    public static MessageBoxConfig Create(string message, string? title, string? yesCaption, string? noCaption,
        string? cancelCaption, MessageBoxIcon icon, MessageBoxButtonOrder buttonOrder)
    {
        // IsYesOptionVisible is not set here, so it keeps its default of true from
        // MessageBoxConfig, which is why the confirming button always shows; without a yes caption
        // that button reads "OK".
        var config = new MessageBoxConfig
        {
            Message = message ?? string.Empty,
            Title = title ?? string.Empty,
            Icon = icon,
            ButtonOrder = buttonOrder,
            YesOkCaption = yesCaption ?? "OK",
            IsNoOptionVisible = noCaption is not null,
            IsCancelOptionVisible = cancelCaption is not null,
        };
        // A null caption leaves the config's own default caption in place, e.g. "No", while its
        // button stays hidden.
        if (noCaption is not null)
            config.NoCaption = noCaption;
        if (cancelCaption is not null)
            config.CancelCaption = cancelCaption;
        return config;
    }

    /// <summary>
    /// Passes default for the button order, the enum's zero value.
    /// </summary>
    public static MessageBoxConfig Info(string message = "", string? title = null)
        => Create(message, title, null, null, null, MessageBoxIcon.Information, default);

    public static MessageBoxConfig Warning(string message = "", string? title = null, string? yesCaption = null)
        => Create(message, title, yesCaption, null, null, MessageBoxIcon.Warning, default);

    /// <summary>
    /// A question answered yes or no.
    /// </summary>
    public static MessageBoxConfig Question(string message = "", string? title = null, string? yesButtonText = null,
        string? noButtonText = null, MessageBoxButtonOrder buttonOrder = default)
        => Create(message, title, yesButtonText ?? "Yes", noButtonText ?? "No", null, MessageBoxIcon.Question, buttonOrder);

    /// <summary>
    /// A question confirmed or cancelled; the second caption labels the cancelling button.
    /// </summary>
    public static MessageBoxConfig QuestionWithCancel(string message = "", string? title = null, string? yesButtonText = null,
        string? noButtonText = null, MessageBoxButtonOrder buttonOrder = default)
        => Create(message, title, yesButtonText ?? "Yes", null, noButtonText ?? "Cancel", MessageBoxIcon.Question, buttonOrder);

    /// <summary>
    /// Like QuestionWithCancel but with a warning icon and "OK" as the default confirming caption.
    /// </summary>
    public static MessageBoxConfig WarningWithCancel(string message = "", string? title = null, string? yesButtonText = null,
        string? noButtonText = null, MessageBoxButtonOrder buttonOrder = default)
        => Create(message, title, yesButtonText ?? "OK", null, noButtonText ?? "Cancel", MessageBoxIcon.Warning, buttonOrder);

    /// <summary>
    /// Copies every setting of <paramref name="source"/> onto <paramref name="target"/>.
    /// </summary>
    public static void CopyTo(IMessageBoxConfig source, IMessageBoxConfig target)
    {
        target.Title = source.Title;
        target.Message = source.Message;
        target.Icon = source.Icon;
        target.ButtonOrder = source.ButtonOrder;
        target.YesOkCaption = source.YesOkCaption;
        target.NoCaption = source.NoCaption;
        target.CancelCaption = source.CancelCaption;
        // Visibility flags are copied as they stand, so the target shows exactly the buttons the
        // source shows.
        target.IsYesOptionVisible = source.IsYesOptionVisible;
        target.IsNoOptionVisible = source.IsNoOptionVisible;
        target.IsCancelOptionVisible = source.IsCancelOptionVisible;
        target.Link = source.Link;
        target.LinkAction = source.LinkAction;
    }
}
