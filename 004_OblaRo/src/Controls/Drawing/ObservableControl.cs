/*
 * A WPF Grid that mirrors its laid-out size into Bounds and Size, raising change notifications
 * through an AsyncNotifier and through virtual hooks. Loaded and Unloaded are turned into single
 * OnLoading/OnLoaded and OnUnloaded calls. LayoutUpdated keeps Bounds current only while the
 * control is loaded. A DataContext change unbinds the old value, binds the new one and then calls
 * OnDataContextChanged. Notification suspension scopes can optionally hold SyncRoot and can
 * include child scopes from PropagateSuspension, all released together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Controls.Drawing;

public class ObservableControl : Grid, ISender, INotify, IHasDispatcher
{
    /// <summary>
    /// Keeps repeated Loaded or Unloaded events from running the hooks twice in a row.
    /// </summary>
    private bool _isLoaded;
    private Size _size;
    private Extent _bounds;
    private int _zIndex;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableControl()
    {
        UseLayoutRounding = true;
        // Puts the WPF dispatcher of the creating thread behind the IDispatcher interface.
        DispatcherProxy = new DispatcherProxy(Dispatcher);
        SyncRoot = new object();
        Notifier = new AsyncNotifier(this);

        Loaded += HandleLoaded;
        Unloaded += HandleUnloaded;
        DataContextChanged += HandleDataContextChanged;
    }

    public virtual bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.DefaultOffset);

    public virtual bool IsEquivalent(object? other, Tolerance tolerance = default)
    {
        // Uses reference equality, and this base version ignores the tolerance.
        return other == this;
    }

    public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false) => Notifier.BeginSynchronizationScope();
    public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false) => BeginNotifySuspensionScopeInternal(propagate, false);
    protected IDisposable BeginNotifySuspensionScopeLocked(bool propagate = false) => BeginNotifySuspensionScopeInternal(propagate, true);

    public override string ToString() => this.ToDiagnostic();

    protected virtual IEnumerable<NotifySuspensionScope> PropagateSuspension() => [];
    protected virtual void BindDataContext(object dataContext) { }
    protected virtual void UnbindDataContext(object dataContext) { }
    protected virtual void OnLoading() { }
    protected virtual void OnLoaded() { }
    protected virtual void OnUnloaded() { }
    protected virtual void OnZIndexChanged() { }
    protected virtual void OnSizeChanged() { }
    protected virtual void OnBoundsChanged() { }
    protected virtual void OnDataContextChanged(object? value, object? previous) { }
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        Notifier.RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    private void UpdateBounds()
    {
        var originalBounds = Bounds;
        var width = (float)ActualWidth;
        var height = (float)ActualHeight;

        // Skips setting Bounds when neither dimension has changed, so layout passes that keep the
        // size raise no notifications.
        if (originalBounds.Width.IsEquivalent(width) && originalBounds.Height.IsEquivalent(height))
        {
            return;
        }

        Bounds = new Extent(width, height);
    }

    private NotifySuspensionScope BeginNotifySuspensionScopeInternal(bool propagate, bool doLock)
    {
        // Fast path with no lock and no child scopes, which returns just the notifier's own scope.
        if (!propagate && !doLock)
        {
            return Notifier.BeginSuspensionScope();
        }

        IDisposable? lck = null;

        try
        {
            if (doLock)
            {
                lck = TimedLocker.Lock(SyncRoot, true);
            }

            var suspensions = new List<NotifySuspensionScope>();

            if (propagate)
            {
                // Child scopes are collected before this control's own scope.
                suspensions.AddRange(PropagateSuspension());
            }

            suspensions.Add(Notifier.BeginSuspensionScope());

            // Disposing the combined scope releases the lock through this callback, if a lock was
            // taken.
            return new LockedNotifySuspensionScope(() => lck?.Dispose(), [.. suspensions]);
        }
        catch (Exception)
        {
            // Releases the lock if building the scope fails, so the exception does not leave
            // SyncRoot held.
            lck?.Dispose();
            throw;
        }
    }

    private void HandleLoaded(object sender, RoutedEventArgs e)
    {
        if (_isLoaded)
            return;

        _isLoaded = true;

        UpdateBounds();

        // Subscribed only while loaded and removed in HandleUnloaded, so an unloaded control stops
        // tracking layout.
        LayoutUpdated += HandleLayoutUpdated;
        OnLoading();
        OnLoaded();
    }

    private void HandleUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_isLoaded)
            return;

        _isLoaded = false;
        LayoutUpdated -= HandleLayoutUpdated;
        OnUnloaded();
    }

    private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var oldDataContext = e.OldValue;
        var newDataContext = e.NewValue;

        if (oldDataContext is not null)
        {
            UnbindDataContext(oldDataContext);
        }

        if (newDataContext is not null)
        {
            BindDataContext(newDataContext);
        }

        // Called after binding, with the new value passed first.
        OnDataContextChanged(newDataContext, oldDataContext);
    }

    private void HandleLayoutUpdated(object? sender, EventArgs e) => UpdateBounds();

    protected object SyncRoot { get; }
    protected IDispatcher DispatcherProxy { get; }
    IDispatcher IHasDispatcher.Dispatcher => DispatcherProxy;

    protected AsyncNotifier Notifier { get; }
    PropertyChangedEventHandler? ISender.PropertyChanged => PropertyChanged;
    bool ISender.IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;

    public Extent Bounds
    {
        get => _bounds;
        private set
        {
            // SetProperty returns false when the value is unchanged, and then nothing below runs.
            if (!Notifier.SetProperty(ref _bounds, value))
                return;

            // Size is updated first. Resizing from 100x50 to 120x50 calls OnSizeChanged and
            // notifies Size before OnBoundsChanged and the Bounds notification run.
            Size = value.Size;

            OnBoundsChanged();
            OnPropertyChanged();
        }
    }

    public Size Size
    {
        get => _size;
        private set
        {
            if (!Notifier.SetProperty(ref _size, value))
                return;

            OnSizeChanged();
            OnPropertyChanged();
        }
    }

    public int ZIndex
    {
        // Returns the cached field, not the attached Panel.ZIndex, so a value set on the element
        // elsewhere does not show here.
        get => _zIndex;
        set
        {
            var oldValue = ZIndex;
            // Panel.ZIndex is written on every set. Only OnZIndexChanged depends on the value
            // being different.
            SetZIndex(this, value);
            _zIndex = value;

            if (oldValue != value)
            {
                OnZIndexChanged();
            }
        }
    }
}
