/*
 * Edits one display's name in a dialog. Assigning Display copies that display's current name into
 * Name, and every change to Name recomputes IsDefaultName against the display's default.
 * Confirming with Yes first rejects a blank or whitespace-only name with a warning, then writes
 * Name back to the display. ResetAllToDefault asks first, then renames every presentation display
 * to its default and closes the dialog with Yes.
 */
namespace OblaRo.ViewModels.Preferences;

/// <summary>
///     The view model for renaming a display.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditDisplayViewModel))]
public class EditDisplayViewModel : DialogViewModelBase, IEditDisplayViewModel
{
    private string _name = string.Empty;
    private bool _isDefaultName;
    private IDisplay _display;


    /// <summary>
    ///     Creates a new instance of <see cref="EditDisplayViewModel" />.
    /// </summary>
    public EditDisplayViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Rename Display";
    }


    /// <summary>
    ///     Resets the name to its default.
    /// </summary>
    public void ResetToDefault()
    {
        try
        {
            // With no Display the name becomes empty, which the Yes validation then rejects.
            Name = Display?.DefaultName ?? string.Empty;
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.Displays);
        }
    }

    /// <summary>
    ///     Resets all to the default.
    /// </summary>
    public async Task ResetAllToDefault()
    {
        try
        {
            var msgDlg = NavigationService.CreateMessageDialog();

            msgDlg.Configure(
                $"This will revert all displays to their default names.{Str.Nl2}Do you want to continue?",
                "Reset All",
                "Yes, Reset All",
                "Cancel");

            msgDlg.Icon = MessageBoxIcon.Question;
            msgDlg.ButtonOrder = MessageBoxButtonOrder.PrimaryFirst;

            // Any answer other than Yes, such as Cancel, leaves every name unchanged.
            if (await msgDlg.ShowDialog() != DialogResult.Yes) return;

            // Brings this dialog's own Name to the default as well, so it matches the displays
            // renamed below.
            ResetToDefault();

            foreach (var display in NavigationService.Presentation.Displays)
            {
                var d = display.TargetDisplay;

                // Presentation entries that have no target display are skipped.
                if (d != null)
                {
                    d.Name = display.TargetDisplay.DefaultName;
                }
            }

            // The close task is not awaited, so a fault in it goes to HandleFaulted rather than to
            // the catch below.
            TryClose(DialogResult.Yes).HandleFaulted();
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.Displays);
        }
    }

    /// <inheritdoc />
    protected override async Task<bool> ValidateYesResult()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            await NavigationService.ShowWarningDialog("Please enter a name for this display.", "Error");
            return false;
        }
        else
        {
            return await base.ValidateYesResult();
        }
    }

    /// <inheritdoc />
    protected override Task OnYesResult()
    {
        if (Display != null)
        {
            Display.Name = Name;
        }

        return base.OnYesResult();
    }


    /// <summary>
    ///     Gets the display information being managed.
    /// </summary>
    public IDisplay Display
    {
        get => _display;
        set
        {
            // The field is assigned before Name is set, so Name's setter compares against the new
            // display's default.
            if (Notifier.SetProperty(ref _display, value, out _))
            {
                Name = value?.Name ?? string.Empty;
                OnPropertyChanged(nameof(Display));
            }
        }
    }

    /// <summary>
    ///     Gets whether the <see cref="Name" /> is equivalent to the display's default name.
    /// </summary>
    public bool IsDefaultName
    {
        get => _isDefaultName;
        set
        {
            if (Notifier.SetProperty(ref _isDefaultName, value, out _))
            {
                OnPropertyChanged(nameof(IsDefaultName));
            }
        }
    }

    /// <summary>
    ///     Gets or sets the name of the display.
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            if (Notifier.SetProperty(ref _name, value, out _))
            {
                // Example: with DefaultName "Display 1", typing "Display 1" gives true and "Stage"
                // gives false; with no Display, any non-null name gives false.
                IsDefaultName = value == Display?.DefaultName;
                OnPropertyChanged(nameof(Name));
            }
        }
    }
}
