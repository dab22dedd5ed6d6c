using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
[DockablePresentation(Position = DockPosition.BottomLeft)]
public partial class TranscriptSyncStatusView : TranscriptSyncStatusViewBase {
    #region Constructors

    public TranscriptSyncStatusView() => InitializeComponent();
    #endregion
}

/// <summary>
/// The non-generic base lets the XAML root name this view's type directly.
/// </summary>
public abstract class TranscriptSyncStatusViewBase : DockableViewBase<ITranscriptSyncStatusViewModel>;
