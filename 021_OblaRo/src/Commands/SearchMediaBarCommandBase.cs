#nullable enable

namespace OblaRo.Commands;

/// <summary>
/// This command toggles whether the user is searching their media bar.
/// </summary>
public abstract class SearchMediaBarCommandBase : Command<string>, ISearchMediaBarCommand
{
    /// <inheritdoc />
    public SearchMediaBarCommandBase(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Find in Media Bar";
    }

    /// <inheritdoc />
    protected override bool CanExecuteOverride(string parameter)
    {
        // If visible, the user can type in the search string to search for a record.
        var nav = CommandContext.NavigationService;
        var mediaBar = nav.MediaBar;

        // Search is unavailable while the media bar is hidden or while a presentation display
        // holds hotkey focus.
        return mediaBar.IsVisible && nav.HotkeyFocusedViewModel is not ViewModels.Presentation.IPresentationDisplayViewModelBase;
    }
}
