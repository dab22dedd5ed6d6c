using System;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels.Designations;
using System.Windows;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for DesignationDashboardView.xaml.
/// </summary>
[ServiceRegistration]
[DockablePresentation(
    DesiredPaneHeight = 252,
    MinPaneHeight = 252,
    Position = DockPosition.Center,
    InsertAtBeginning = true)]
public partial class DesignationDashboardView : DesignationDashboardViewBase
{
    private Extent _previousRenderBounds;

    /// <summary>
    /// Initializes a new instance of the <see cref="DesignationDashboardView"/> class.
    /// </summary>
    public DesignationDashboardView()
        => InitializeComponent();

    private void HandleLayoutUpdated(object sender, EventArgs e)
    {
        // Hidden views and unavailable render bounds are skipped and the stored bounds stay as
        // they were. The next visible pass then compares against the last size actually sent.
        if (ViewModel is IDesignationDashboardViewModel canvasViewModel &&
            IsVisible &&
            CanvasControl.TryGetRenderBounds(out var renderBounds))
        {
            // LayoutUpdated fires after every layout pass, so a size within a one-unit offset
            // tolerance of the last one sent is dropped. This keeps tiny jitters from reaching the
            // view model.
            if (renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1)))
            {
                return;
            }

            _previousRenderBounds = renderBounds;
            canvasViewModel.AvailableSize = renderBounds.Size;
        }
    }
}

/// <summary>
/// Defines base class for all <see cref="DesignationDashboardView"/> types.
/// </summary>
public abstract class DesignationDashboardViewBase : DockableViewBase<IDesignationDashboardViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DesignationDashboardViewBase"/> class.
    /// </summary>
    protected DesignationDashboardViewBase()
    {
    }
}
