/*
 * A button whose content is an Icon that takes its template and foreground from the button, and
 * that opens its ContextMenu just below itself. With no delays set, a click opens the menu; a
 * positive MenuHoldDelay or MenuHoverDelay opens it instead after the pointer is held down or
 * rests over the button for that many milliseconds. Both waits share one DispatcherTimer, which
 * the delay property callbacks create, and two flags record which wait is pending. IsMenuOpen
 * blocks a second open until the menu's Closed event clears it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OblaRo.Windows.Controls
{
    public class IconButton : System.Windows.Controls.Button
    {
        /// <summary>
        /// The hold and hover waits share this timer; it stays null until a delay is first set
        /// above zero, so each mouse override checks it before use.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Set while a press or hover wait is pending; TimerTick opens the menu only if one of them
        /// is still set.
        /// </summary>
        private bool _isMouseHold;
        private bool _isMouseHover;

        public IconButton()
        {
            // The Icon is built once here and exposed read-only through the Icon property; with
            // Focusable and IsTabStop false, keyboard focus stays on the button itself.
            this.Icon = new Icon
            {
                Margin = new System.Windows.Thickness(0),
                Style = new System.Windows.Style(typeof(Icon)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                IsTabStop = false,
                Focusable = false
            };

            this.Content = Icon;

            // One-way bindings pass IconTemplate and Foreground on to the Icon, so changing either
            // on the button restyles the icon without touching it directly.
            var iconBinding = new System.Windows.Data.Binding
            {
                Source = this,
                Path = new System.Windows.PropertyPath("IconTemplate"),
                Mode = System.Windows.Data.BindingMode.OneWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            };

            System.Windows.Data.BindingOperations.SetBinding(Icon, Icon.TemplateProperty, iconBinding);

            var foregroundBinding = new System.Windows.Data.Binding
            {
                Source = this,
                Path = new System.Windows.PropertyPath("Foreground"),
                Mode = System.Windows.Data.BindingMode.OneWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            };

            System.Windows.Data.BindingOperations.SetBinding(Icon, Icon.ForegroundProperty, foregroundBinding);

        }

        void ShowContextMenu()
        {
            // The method does nothing without a ContextMenu or while IsMenuOpen is already true,
            // so a click and a timer tick cannot open the menu twice.
            if (this.ContextMenu == null) return;
            if (IsMenuOpen) return;
            // The Closed handler is added on each open and removed in ContextMenu_Closed, so at
            // most one stays attached; passing true lets it run even when Closed was already
            // marked handled.
            this.ContextMenu.AddHandler(System.Windows.Controls.ContextMenu.ClosedEvent, new System.Windows.RoutedEventHandler(ContextMenu_Closed), true);

            this.ContextMenu.PlacementTarget = this;
            this.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // Shifts the menu left by the left padding plus one pixel; with Padding.Left 4 the
            // offset is -5.
            this.ContextMenu.HorizontalOffset = -this.Padding.Left - 1;
            this.ContextMenu.IsOpen = true;
            IsMenuOpen = true;
        }

        void TimerTick(object sender, System.EventArgs e)
        {
            if (!_isMouseHold && !_isMouseHover) return;
            // The timer is stopped before the menu opens, so it does not tick again.
            _timer.Stop();
            ShowContextMenu();
        }

        protected override void OnClick()
        {
            base.OnClick();
            // The menu opens at once only when no delay is configured: _timer is null when neither
            // delay was ever positive, and the delay test covers a timer left over after both were
            // reset to zero.
            if (_timer == null || (MenuHoldDelay <= 0 && MenuHoverDelay <= 0))
                ShowContextMenu();
        }

        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // A zero hold delay means the press is left to OnClick.
            if (_timer == null || MenuHoldDelay <= 0)
                return;

            _isMouseHold = true;
            // Replaces any hover interval, so a press during a hover wait switches the shared
            // timer to the hold delay.
            _timer.Interval = TimeSpan.FromMilliseconds(MenuHoldDelay);
            _timer.Start();
        }

        protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            if (_timer == null || MenuHoldDelay <= 0)
                return;

            // Releasing before the hold delay runs out cancels the wait, and because the timer is
            // shared, a pending hover wait is cancelled too.
            _isMouseHold = false;
            _timer.Stop();
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (_timer == null || MenuHoverDelay <= 0)
                return;

            _isMouseHover = true;
            _timer.Interval = TimeSpan.FromMilliseconds(MenuHoverDelay);
            _timer.Start();
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            // When the pointer leaves, both flags are cleared, so no pending hold or hover wait
            // can open the menu afterwards.
            if (_timer == null || (MenuHoldDelay <= 0 && MenuHoverDelay <= 0))
                return;

            _isMouseHold = false;
            _isMouseHover = false;
            _timer.Stop();
        }

        /// <summary>
        /// Clears IsMenuOpen so ShowContextMenu can open the menu again, then detaches itself from
        /// the menu that raised Closed.
        /// </summary>
        private void ContextMenu_Closed(object sender, System.Windows.RoutedEventArgs e)
        {
            IsMenuOpen = false;
            var menu = sender as ContextMenu;
            menu?.RemoveHandler(ContextMenu.ClosedEvent, new RoutedEventHandler(ContextMenu_Closed));
        }
        
        void OnMenuTimeChanged(int newValue)
        {
            // Values are milliseconds; a positive delay creates the timer on first use, and when
            // both delays are zero the tick handler is removed. Each wait sets its own interval.
            if (MenuHoldDelay > 0 || MenuHoverDelay > 0)
            {
                if (_timer == null) _timer = new System.Windows.Threading.DispatcherTimer();
                // Removing before adding keeps a single TimerTick subscription, even though this
                // runs on every delay change.
                _timer.Tick -= TimerTick;
                _timer.Tick += TimerTick;
            }
            else if (_timer != null)
            {
                _timer.Tick -= TimerTick;
                _timer.Stop();
            }
        }

        static void OnMenuHoldDelayPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var button = (IconButton)d;
            button.OnMenuTimeChanged((int)e.NewValue);
            // The disclosure indicator shows whenever either delay is positive; for example, hold
            // 0 and hover 300 gives true.
            button.IsMenuDisclosureVisible = (button.MenuHoldDelay > 0 || button.MenuHoverDelay > 0);
        }

        static void OnMenuHoverDelayPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var button = (IconButton)d;
            button.OnMenuTimeChanged((int)e.NewValue);
            button.IsMenuDisclosureVisible = (button.MenuHoldDelay > 0 || button.MenuHoverDelay > 0);
        }

        
        /// <summary>
        /// The constructor binds this template onto the Icon's Template.
        /// </summary>
        public static readonly System.Windows.DependencyProperty IconTemplateProperty = System.Windows.DependencyProperty.Register("IconTemplate", typeof(System.Windows.Controls.ControlTemplate), typeof(IconButton), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));
        public System.Windows.Controls.ControlTemplate IconTemplate
        {
            get { return (System.Windows.Controls.ControlTemplate)GetValue(IconTemplateProperty); }
            set { SetValue(IconTemplateProperty, value); }
        }

        /// <summary>
        /// The number of milliseconds the button must be held before the menu opens; zero or less
        /// leaves opening to the click.
        /// </summary>
        public static readonly System.Windows.DependencyProperty MenuHoldDelayProperty = System.Windows.DependencyProperty.RegisterAttached("MenuHoldDelay", typeof(int), typeof(IconButton), new System.Windows.FrameworkPropertyMetadata((int)0, new System.Windows.PropertyChangedCallback(OnMenuHoldDelayPropertyChanged)));
        public int MenuHoldDelay
        {
            get { return (int)GetValue(MenuHoldDelayProperty); }
            set { SetValue(MenuHoldDelayProperty, value); }
        }

        /// <summary>
        /// The number of milliseconds the pointer must rest over the button before the menu opens;
        /// zero or less turns off the hover wait.
        /// </summary>
        public static readonly System.Windows.DependencyProperty MenuHoverDelayProperty = System.Windows.DependencyProperty.RegisterAttached("MenuHoverDelay", typeof(int), typeof(IconButton), new System.Windows.FrameworkPropertyMetadata((int)0, new System.Windows.PropertyChangedCallback(OnMenuHoverDelayPropertyChanged)));
        public int MenuHoverDelay
        {
            get { return (int)GetValue(MenuHoverDelayProperty); }
            set { SetValue(MenuHoverDelayProperty, value); }
        }

        /// <summary>
        /// True from ShowContextMenu until the menu raises its Closed event.
        /// </summary>
        public static readonly System.Windows.DependencyProperty IsMenuOpenProperty = System.Windows.DependencyProperty.Register("IsMenuOpen", typeof(bool), typeof(IconButton), new System.Windows.UIPropertyMetadata(false));
        public bool IsMenuOpen
        {
            get { return (bool)GetValue(IsMenuOpenProperty); }
            set { SetValue(IsMenuOpenProperty, value); }
        }

        public static readonly System.Windows.DependencyProperty IsMenuDisclosureVisibleProperty = System.Windows.DependencyProperty.RegisterAttached("IsMenuDisclosureVisible", typeof(bool), typeof(IconButton), new System.Windows.FrameworkPropertyMetadata(false));
        public bool IsMenuDisclosureVisible
        {
            get { return (bool)GetValue(IsMenuDisclosureVisibleProperty); }
            set { SetValue(IsMenuDisclosureVisibleProperty, value); }
        }

        public Icon Icon { get; }
    }
}
