using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for EditTranscriptInfoView.xaml.
/// </summary>
[ServiceRegistration]
public partial class EditTranscriptInfoView : EditTranscriptInfoViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditTranscriptInfoView"/> class.
    /// </summary>
    public EditTranscriptInfoView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="EditTranscriptInfoView"/> types.
/// </summary>
public abstract class EditTranscriptInfoViewBase : DialogViewBase<IEditTranscriptInfoViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditTranscriptInfoViewBase"/> class.
    /// </summary>
    protected EditTranscriptInfoViewBase()
    {
    }
}
