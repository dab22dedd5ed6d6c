/*
 * Holds the settings of one message box, defaulting to an information icon, a shown "OK"
 * confirming button, and hidden no and cancel buttons.
 */
using OblaRo.ViewModels;

namespace OblaRo;

/// <summary>
/// A message box configuration, built by <see cref="MessageBox"/> and shown through
/// <see cref="IMessageBoxViewModel.Configure(IMessageBoxConfig)"/>.
/// </summary>
public class MessageBoxConfig : IMessageBoxConfig
{
    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public MessageBoxIcon Icon { get; set; } = MessageBoxIcon.Information;

    /// <summary>
    /// Not initialised, so it starts at the enum's zero value.
    /// </summary>
    public MessageBoxButtonOrder ButtonOrder { get; set; }

    public string YesOkCaption { get; set; } = "OK";

    public string NoCaption { get; set; } = "No";

    public string CancelCaption { get; set; } = "Cancel";

    public bool IsYesOptionVisible { get; set; } = true;

    public bool IsNoOptionVisible { get; set; }

    public bool IsCancelOptionVisible { get; set; }

    public string Link { get; set; } = string.Empty;

    /// <summary>
    /// Has no initial value, so it is null until set.
    /// </summary>
    public Action LinkAction { get; set; }
}
