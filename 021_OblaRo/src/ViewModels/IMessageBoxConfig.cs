namespace OblaRo.ViewModels;

/// <summary>
/// What a message box shows: its text, icon, buttons and an optional link.
/// </summary>
public interface IMessageBoxConfig : IYesNoCancelCaptionConfig
{
    string Title { get; set; }

    string Message { get; set; }

    MessageBoxIcon Icon { get; set; }

    MessageBoxButtonOrder ButtonOrder { get; set; }

    bool IsYesOptionVisible { get; set; }

    bool IsNoOptionVisible { get; set; }

    bool IsCancelOptionVisible { get; set; }

    string Link { get; set; }

    Action LinkAction { get; set; }
}
