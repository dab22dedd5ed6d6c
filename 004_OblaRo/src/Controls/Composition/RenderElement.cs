/*
 * Shows a render target's output inside a Border, either as a child presenter element or as an
 * image brush painted over the background. Assigning Target runs OnTargetChanged, which moves the
 * event subscriptions and consumer attachment from the old target to the new one and then calls
 * Refresh. Refresh prefers a presenter when the target can create one, and otherwise uses the
 * target's writeable bitmap or D3D image. The target's change events trigger Refresh again on the
 * dispatcher thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Threading;

namespace OblaRo.Controls.Composition;

public class RenderElement : Border, IHasDispatcher
{
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register ("Target",
            typeof (IRenderTarget),
            typeof (RenderElement),
            new FrameworkPropertyMetadata (null, FrameworkPropertyMetadataOptions.AffectsRender, OnTargetChanged));

    /// <summary>
    /// Built once from the element's own WPF dispatcher and exposed only through IHasDispatcher, so
    /// callers of that interface get the proxy and not the raw Dispatcher.
    /// </summary>
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Mirrors the Target property value and is set in OnTargetChanged before Refresh runs, so
    /// Refresh reads it without calling GetValue.
    /// </summary>
    private IRenderTarget? _target;
    /// <summary>
    /// _presenter and _presenterTarget are set and cleared together, so a presenter is always
    /// released back to the target that created it.
    /// </summary>
    private UIElement? _presenter;
    private IPresenterRenderTarget? _presenterTarget;

    /********************************************************************/
    public RenderElement()
    {
        _dispatcher = new DispatcherProxy (Dispatcher, true);
    }

    /********************************************************************/
    public void Refresh()
    {
        if (_target is IPresenterRenderTarget presenterTarget)
        {
            // The same target is already presenting, and creating another presenter would replace
            // the child for no reason.
            if (_presenter is not null && _presenterTarget == presenterTarget)
                return;

            // The new presenter is obtained before the old one is released. If the target returns
            // null, control falls through to the image path below, which releases any existing
            // presenter.
            if (presenterTarget.CreatePresenter() is { } presenter)
            {
                ReleasePresenter();

                _presenter = presenter;
                _presenterTarget = presenterTarget;
                Child = presenter;
                // Cleared so that a bitmap brush shown earlier does not stay visible behind the
                // presenter.
                Background = null;

                return;
            }
        }

        ReleasePresenter();

        // A writeable bitmap takes precedence over a D3D image. If the target offers neither, or
        // its image is null, the background is cleared. Stretch.Fill scales the image to the
        // element's size whatever its aspect ratio.
        if (((ImageSource?) (_target as IWriteableBitmapRenderTarget)?.Bitmap ??
            (_target as ID3DImageRenderTarget)?.Image) is { } source)
            Background = new ImageBrush (source) { Stretch = Stretch.Fill };
        else
            Background = null;
    }

    /********************************************************************/
    private void ReleasePresenter()
    {
        if (_presenter is not { } presenter)
            return;

        // Child is cleared only if it still holds this presenter, so a child set from elsewhere is
        // left in place.
        if (ReferenceEquals (Child, presenter))
            Child = null;

        _presenterTarget?.ReleasePresenter (presenter);

        _presenter = null;
        _presenterTarget = null;
    }

    /********************************************************************/
    private void Surface_ResolutionChanged (object? sender, EventArgs e)
        => Dispatcher.InvokeAsync (Refresh);

    /********************************************************************/
    private void Target_BitmapChanged (object? sender, EventArgs e)
    {
        // Runs inline on the UI thread and is queued otherwise, because Child and Background may
        // only be changed on the dispatcher thread.
        if (Dispatcher.CheckAccess())
            Refresh();
        else
            Dispatcher.InvokeAsync (Refresh);
    }

    /********************************************************************/
    public IRenderTarget? Target
    {
        get => (IRenderTarget?) GetValue (TargetProperty);
        set => SetValue (TargetProperty, value);
    }

    /********************************************************************/
    private static void OnTargetChanged (DependencyObject o, DependencyPropertyChangedEventArgs args)
    {
        var @this = (RenderElement) o;

        // Old handlers are removed before new ones are added, so a target that has been replaced
        // no longer triggers Refresh. DetachConsumer pairs with the AttachConsumer call made when
        // that target was assigned.
        if (args.OldValue is IRenderTarget oldTarget)
        {
            oldTarget.ResolutionChanged -= @this.Surface_ResolutionChanged;

            if (oldTarget is IWriteableBitmapRenderTarget oldWbTarget)
                oldWbTarget.BitmapChanged -= @this.Target_BitmapChanged;

            if (oldTarget is ID3DImageRenderTarget oldD3dTarget)
            {
                oldD3dTarget.ImageChanged -= @this.Target_BitmapChanged;
                oldD3dTarget.DetachConsumer();
            }
        }

        if (args.NewValue is IRenderTarget newTarget)
        {
            newTarget.ResolutionChanged += @this.Surface_ResolutionChanged;

            if (newTarget is IWriteableBitmapRenderTarget newWbTarget)
                newWbTarget.BitmapChanged += @this.Target_BitmapChanged;

            if (newTarget is ID3DImageRenderTarget newD3dTarget)
            {
                newD3dTarget.ImageChanged += @this.Target_BitmapChanged;
                newD3dTarget.AttachConsumer();
            }
        }

        // Set only after the events are wired. Refresh then rebuilds the presenter or background,
        // and a null new value clears both.
        @this._target = args.NewValue as IRenderTarget;
        @this.Refresh();
    }

    /********************************************************************/
    IDispatcher IHasDispatcher.Dispatcher => _dispatcher;
}
