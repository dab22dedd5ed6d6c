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

namespace OblaRo.Windows.Controls
{
    /// <summary>
    /// Represents an observable control.
    /// </summary>
    public class ObservableControl : Grid, ISender, INotify, IHasDispatcher
    {
        private bool _isLoaded;
        private Size _size;
        private Extent _bounds;
        private int _zIndex;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObservableControl"/> class.
        /// </summary>
        public ObservableControl()
        {
            UseLayoutRounding = true;
            DispatcherProxy = new DispatcherProxy(Dispatcher, false);

            SyncRoot = new object();
            Notifier = new AsyncNotifier(this);

            Loaded += HandleLoaded;
            Unloaded += HandleUnloaded;
            DataContextChanged += HandleDataContextChanged;
        }

        /// <inheritdoc />
        public virtual bool IsEquivalent(object? other)
        {
            return IsEquivalent(other, Tolerance.DefaultOffset);
        }

        /// <summary>
        /// Determines whether the current object is equivalent to another object by the
        /// specified absolute tolerances.
        /// </summary>
        /// <param name="other">
        /// An <see cref="object"/> to compare with this instance.
        /// </param>
        /// <param name="tolerance">
        /// A nonnegative absolute tolerance by which to test for equivalence.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if <paramref name="other"/> is the same instance as
        /// the current instance; otherwise, <see langword="false"/>.
        /// </returns>
        public virtual bool IsEquivalent(object? other, Tolerance tolerance = default)
        {
            return ReferenceEquals(other, this);
        }

        /// <inheritdoc />
        public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false)
        {
            return Notifier.BeginSynchronizationScope();
        }

        /// <inheritdoc />
        public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false)
        {
            return BeginNotifySuspensionScopeInternal(propagate);
        }

        /// <summary>
        /// Begins a suspension scope of the <see cref="INotify.PropertyChanged"/> event
        /// for the current instance.
        /// </summary>
        /// <param name="propagate">
        /// <see langword="true"/> to propagate notification suspension to any underlying
        /// objects which are also <see cref="INotify"/>, or
        /// <see langword="false"/> to suspend notification only for the current instance;
        /// the default is <see langword="false"/>.
        /// </param>
        /// <remarks>
        /// This method could throw an <see cref="Exception"/> due to thread synchronization.
        /// </remarks>
        protected IDisposable BeginNotifySuspensionScopeLocked(bool propagate = false)
        {
            return BeginNotifySuspensionScopeInternal(propagate, true);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return this.ToDiagnostic();
        }

        /// <summary>
        /// Propagates suspension of <see cref="INotify.PropertyChanged"/> event to descendants.
        /// </summary>
        /// <returns>
        /// An enumerable of <see cref="NotifySuspensionScope"/> object that represents the suspension.
        /// </returns>
        protected virtual IEnumerable<NotifySuspensionScope> PropagateSuspension()
        {
            return Array.Empty<NotifySuspensionScope>();
        }

        /// <summary>
        /// Called when the <see cref="FrameworkElement.DataContext"/> property value is bound.
        /// </summary>
        /// <param name="dataContext">
        /// The data context to bind.
        /// </param>
        protected virtual void BindDataContext(object dataContext)
        {
        }

        /// <summary>
        /// Called when the <see cref="FrameworkElement.DataContext"/> property value is unbound.
        /// </summary>
        /// <param name="dataContext">
        /// The data context to unbind.
        /// </param>
        protected virtual void UnbindDataContext(object dataContext)
        {
        }

        /// <summary>
        /// Called when the current control is about to load.
        /// </summary>
        protected virtual void OnLoading()
        {
        }

        /// <summary>
        /// Called when the current control has been loaded.
        /// </summary>
        protected virtual void OnLoaded()
        {
        }

        /// <summary>
        /// Called when the current control has been unloaded.
        /// </summary>
        protected virtual void OnUnloaded()
        {
        }

        /// <summary>
        /// Called when the value of the <see cref="ZIndex"/> property has changed.
        /// </summary>
        protected virtual void OnZIndexChanged()
        {
        }

        /// <summary>
        /// Called when the value of the <see cref="Size"/> property has changed.
        /// </summary>
        protected virtual void OnSizeChanged()
        {
        }

        /// <summary>
        /// Called when the value of the <see cref="Bounds"/> property has changed.
        /// </summary>
        protected virtual void OnBoundsChanged()
        {
        }

        /// <summary>
        /// Called when the <see cref="DataContextChanged"/> event occurs.
        /// </summary>
        /// <param name="value">
        /// The new data context value.
        /// </param>
        /// <param name="previous">
        /// The previous data context value.
        /// </param>
        protected virtual void OnDataContextChanged(object? value, object? previous)
        {
        }

        /// <summary>
        /// Called when a view or view model property value has changed.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that has changed.
        /// </param>
        protected virtual void OnPropertyChanged(
            [CallerMemberName] string? propertyName = null)
        {
            Notifier.RaisePropertyChanged(new(propertyName), false);
        }

        private void UpdateBounds()
        {
            Extent previous = Bounds;

            // Extent holds floats, so the doubles are narrowed before comparing, e.g. 120.5 by 40
            // becomes Extent(120.5f, 40f).
            float w = (float)ActualWidth;
            float h = (float)ActualHeight;

            // Both dimensions must match for an early return; a change in either one replaces
            // Bounds.
            if (previous.Width.IsEquivalent(w) &&
                previous.Height.IsEquivalent(h))
            {
                return;
            }

            Bounds = new Extent(w, h);
        }

        private NotifySuspensionScope BeginNotifySuspensionScopeInternal(bool propagate,
                                                                         bool doLock = false)
        {
            // With no propagation and no lock, a single notifier scope is returned and no list is
            // built.
            if (!propagate && !doLock)
            {
                return Notifier.BeginSuspensionScope();
            }

            IDisposable? lck = null;

            try
            {
                if (doLock)
                {
                    // The lock is taken before any scope begins and is released only by the
                    // returned scope's callback, so it is held for the whole suspension.
                    lck = TimedLocker.Lock(SyncRoot);
                }

                // We need to create an array of scopes, one for us, and one PER
                // suspensible child
                List<NotifySuspensionScope> scopes = new();

                if (propagate)
                {
                    // Child scopes come first in the array, this instance's own scope last.
                    scopes.AddRange(PropagateSuspension());
                }

                scopes.Add(Notifier.BeginSuspensionScope());

                return new LockedNotifySuspensionScope(() =>
                {
                    lck?.Dispose();
                }, scopes.ToArray());
            }
            catch (Exception)
            {
                // Releases the lock if a scope fails to begin, so a failed call never leaves
                // SyncRoot held.
                lck?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Loaded can fire again without an Unloaded in between, so this flag keeps load and unload
        /// paired and the layout handler attached only once.
        /// </summary>
        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded)
            {
                return;
            }

            _isLoaded = true;

            // Bounds and Size are measured before the overrides run, so OnLoading and OnLoaded
            // already see the current size.
            UpdateBounds();

            // We separate the loading of the control into BEFORE and AFTER loading states
            // so properties which influence the evaluation of the layout can be set before
            // controls offsets are accessed/calculated again.

            LayoutUpdated += HandleLayoutUpdated;

            // OnLoading always runs before OnLoaded, so overrides can set layout-affecting
            // properties before OnLoaded reads offsets.
            OnLoading();
            OnLoaded();
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded)
            {
                return;
            }

            _isLoaded = false;

            // Detached here and reattached on the next load, so an unloaded control stops
            // recomputing bounds on each layout pass.
            LayoutUpdated -= HandleLayoutUpdated;

            OnUnloaded();
        }

        /// <summary>
        /// The old context is unbound before the new one is bound; a null side is skipped, so
        /// switching to null only unbinds.
        /// </summary>
        private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            object previous = e.OldValue;
            object value = e.NewValue;

            if (previous is not null)
            {
                UnbindDataContext(previous);
            }
            if (value is not null)
            {
                BindDataContext(value);
            }

            // Called on every change, after unbind and bind, including when either value is null.
            OnDataContextChanged(value, previous);
        }

        /// <summary>
        /// LayoutUpdated fires for layout passes anywhere in the tree, not just this element;
        /// UpdateBounds skips unchanged sizes to keep this cheap.
        /// </summary>
        private void HandleLayoutUpdated(object? sender, EventArgs e)
        {
            UpdateBounds();
        }

        /// <summary>
        /// Gets the sychnronization root.
        /// </summary>
        protected object SyncRoot { get; }

        /// <summary>
        /// Gets the dispatcher used to orchestrate cross-thread notifications.
        /// </summary>
        protected IDispatcher DispatcherProxy { get; }
        /// <summary>
        /// Explicit so the interface gets the proxy while the inherited WPF Dispatcher stays
        /// visible on the class.
        /// </summary>
        IDispatcher IHasDispatcher.Dispatcher => DispatcherProxy;

        /// <summary>
        /// Gets the notifier used to emit notifications asynchronously.
        /// </summary>
        protected AsyncNotifier Notifier { get; }

        /// <summary>
        /// Explicit so the notifier can read the handler list without widening the public surface.
        /// </summary>
        PropertyChangedEventHandler? ISender.PropertyChanged => PropertyChanged;

        bool ISender.IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;

        /// <summary>
        /// Gets or sets the bounds.
        /// </summary>
        public Extent Bounds
        {
            get => _bounds;
            private set
            {
                // Nothing below runs when SetProperty reports no change.
                if (!Notifier.SetProperty(ref _bounds, value))
                {
                    return;
                }

                // Size is updated first, so its handlers and notification run before
                // OnBoundsChanged and the Bounds notification.
                Size = value.Size;

                OnBoundsChanged();
                OnPropertyChanged(nameof(Bounds));
            }
        }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        public Size Size
        {
            get => _size;
            private set
            {
                if (!Notifier.SetProperty(ref _size, value))
                {
                    return;
                }

                OnSizeChanged();
                OnPropertyChanged(nameof(Size));
            }
        }

		/// <summary>
		/// Gets or sets the drawing order of a <see cref="System.Windows.UIElement"/>.
		/// </summary>
		public int ZIndex
		{
			get => _zIndex;
			set
			{
				// The getter returns the cached field, not the attached property, so it reflects
				// only values set through this setter.
				int previous = ZIndex;

				// The attached property is written even when the value is unchanged; only
				// OnZIndexChanged depends on an actual change.
				Panel.SetZIndex(this, value);

				_zIndex = value;

				if (previous != value)
				{
					OnZIndexChanged();
				}
			}
		}
    }
}
