using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace OblaRo.Controls;

/// <summary>
///   A numeric text box paired with Increase and Decrease buttons.
/// </summary>
[TemplatePart(Name = PartTextBox, Type = typeof(TextBox))]
[TemplatePart(Name = PartIncreaseButton, Type = typeof(ButtonBase))]
[TemplatePart(Name = PartDecreaseButton, Type = typeof(ButtonBase))]
public class NumericUpDown : Control
{
    /// <summary>
    /// A template must name its parts exactly this way to get wiring, stepping and automation
    /// names.
    /// </summary>
    public const string PartTextBox = "PART_TextBox";
    public const string PartIncreaseButton = "PART_IncreaseButton";
    public const string PartDecreaseButton = "PART_DecreaseButton";

    // Up to 28 decimal places, trailing zeroes trimmed.
    private const string RenderFormat = "0.############################";

    public static readonly DependencyProperty ValueProperty
        = DependencyProperty.Register(nameof(Value), typeof(decimal), typeof(NumericUpDown),
                                      new FrameworkPropertyMetadata(decimal.Zero,
                                                                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                                    OnValueChanged,
                                                                    ClampValue));

    public static readonly DependencyProperty MinimumProperty
        = DependencyProperty.Register(nameof(Minimum), typeof(decimal), typeof(NumericUpDown),
                                      new FrameworkPropertyMetadata(decimal.Zero,
                                                                    OnMinimumChanged));

    public static readonly DependencyProperty MaximumProperty
        = DependencyProperty.Register(nameof(Maximum), typeof(decimal), typeof(NumericUpDown),
                                      new FrameworkPropertyMetadata(DefaultMaximum,
                                                                    OnMaximumChanged,
                                                                    ClampMaximum));

    public static readonly DependencyProperty IncrementProperty
        = DependencyProperty.Register(nameof(Increment), typeof(decimal), typeof(NumericUpDown),
                                      new FrameworkPropertyMetadata(decimal.One, null, ClampStep));

    public static readonly DependencyProperty LargeIncrementProperty
        = DependencyProperty.Register(nameof(LargeIncrement), typeof(decimal), typeof(NumericUpDown),
                                      new FrameworkPropertyMetadata(DefaultLargeIncrement, null, ClampStep));

    public static readonly RoutedEvent ValueChangedEvent
        = EventManager.RegisterRoutedEvent("ValueChanged",
                                           RoutingStrategy.Bubble,
                                           typeof(RoutedPropertyChangedEventHandler<decimal>),
                                           typeof(NumericUpDown));

    // Defaults for Maximum and LargeIncrement.
    private const decimal DefaultMaximum = 100;
    private const decimal DefaultLargeIncrement = 10;

    /// <summary>
    /// These stay null until OnApplyTemplate runs. Every use checks for null despite the non-null
    /// annotation.
    /// </summary>
    private TextBox _textBox = null!;
    private ButtonBase _increaseButton = null!;
    private ButtonBase _decreaseButton = null!;
    private bool _valueFromText;

    static NumericUpDown()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown),
                                                 new FrameworkPropertyMetadata(typeof(NumericUpDown)));

        // The host itself is no tab stop; focus that reaches it is passed on to the text box.
        IsTabStopProperty.OverrideMetadata(typeof(NumericUpDown),
                                           new FrameworkPropertyMetadata(false));
    }

    public decimal Value
    {
        get => (decimal)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public decimal Minimum
    {
        get => (decimal)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public decimal Maximum
    {
        get => (decimal)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public decimal Increment
    {
        get => (decimal)GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    public decimal LargeIncrement
    {
        get => (decimal)GetValue(LargeIncrementProperty);
        set => SetValue(LargeIncrementProperty, value);
    }

    public event RoutedPropertyChangedEventHandler<decimal> ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    /// <summary>
    ///   Steps up by <see cref="Increment"/>. Arrow keys and the mouse wheel step by the same
    ///   amount; <see cref="HandleKey"/> and <see cref="OnPreviewMouseWheel"/> carry which.
    /// </summary>
    public void Increase()
    {
        Step(Increment);
    }

    public void Decrease()
    {
        Step(-Increment);
    }

    /// <summary>
    ///   Steps from the text the designer is looking at, so a value typed but not yet committed is the
    ///   basis of the press.
    /// </summary>
    private void Step(decimal delta)
    {
        // Unparseable text is dropped and re-rendered here, so the step starts from the last
        // committed Value.
        CommitText();

        decimal target;

        try
        {
            // decimal addition throws OverflowException instead of wrapping. For example,
            // decimal.MaxValue plus 1 throws.
            target = Value + delta;
        }
        catch (OverflowException)
        {
            // Past decimal's range the step lands on the bound it was heading for.
            target = delta > decimal.Zero ? Maximum : Minimum;
        }

        // Clamped here rather than relying on the property's own coercion.
        Value = Math.Clamp(target, Minimum, Maximum);
    }

    /// <summary>
    ///   Settles <see cref="Value"/> against what the designer is showing in the text box. Returns
    ///   <see langword="true"/> if the text parsed, so the caller can tell a change that did not apply
    ///   from one that did.
    /// </summary>
    public bool CommitText()
    {
        // The text box is null before the template is applied, so there is no text to commit yet.
        if (_textBox is null)
        {
            return false;
        }

        var parsed = TryParse(_textBox.Text, out var value);

        if (parsed)
        {
            Value = value;
        }

        // Rendered whatever the text said, so a garbled entry never outlives its commit.
        RenderText();

        return parsed;
    }

    /// <summary>The text box holds text that differs from the rendered <see cref="Value"/>.</summary>
    private bool HasPendingText => _textBox is not null && _textBox.Text != Render(Value);

    /// <summary>
    ///   Parses the designer's text with the current culture's number styles. Text that only parses as
    ///   a finite double, beyond decimal's range, is taken as its sign at the magnitude of decimal's
    ///   extremes.
    /// </summary>
    internal static bool TryParse(string? text, out decimal number)
    {
        // Null text stays null, and both TryParse calls return false for it.
        var trimmed = text?.Trim();
        var culture = CultureInfo.CurrentCulture;

        if (decimal.TryParse(trimmed, NumberStyles.Number, culture, out number))
        {
            return true;
        }

        if (double.TryParse(trimmed, NumberStyles.Number, culture, out var wide) && double.IsFinite(wide))
        {
            // Zero always parses as a decimal, so only the sign of a finite out-of-range double
            // matters here. For example, a 40-digit positive number becomes decimal.MaxValue;
            // clamping to Maximum happens later.
            number = wide > 0d ? decimal.MaxValue : decimal.MinValue;
            return true;
        }

        number = default;

        return false;
    }

    /// <summary>Renders a value the way the text box shows it.</summary>
    private static string Render(decimal value)
    {
        // 0 and -0 are the same value; decimal.ToString renders the one that came from -0.0m
        // with its sign intact, which reads as a negative the designer never typed.
        var magnitude = value == decimal.Zero ? decimal.Zero : value;

        // RenderFormat drops trailing zeroes. For example, 2.50 renders as "2.5", and the culture
        // decides the decimal separator.
        return magnitude.ToString(RenderFormat, CultureInfo.CurrentCulture);
    }

    private void RenderText()
    {
        if (_textBox is null || _valueFromText)
        {
            return;
        }

        var text = Render(Value);

        // The text is written only when it differs, which avoids a TextChanged round trip and
        // keeps the selection.
        if (_textBox.Text != text)
        {
            _textBox.Text = text;
        }

        // The text is selected while focused so that the next keystroke replaces the rendered
        // number instead of appending to it.
        if (_textBox.IsKeyboardFocused)
        {
            _textBox.SelectAll();
        }
    }

    /// <summary>
    ///   What the designer is pressing while focus is on the numeric part. Ordinary text entry is not
    ///   handled here: it goes to the box, where <see cref="CommitText"/> settles it on the next
    ///   commit.
    /// </summary>
    internal bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Up:
                Increase();

                return true;

            case Key.Down:
                Decrease();

                return true;

            case Key.PageUp:
                Step(LargeIncrement);

                return true;

            case Key.PageDown:
                Step(-LargeIncrement);

                return true;

            case Key.Enter:
                // Commits pending text. Enter that settles nothing is left to others.
                if (!HasPendingText)
                {
                    return false;
                }

                CommitText();

                return true;

            case Key.Escape:
                // Discards pending text and renders Value again.
                if (!HasPendingText)
                {
                    return false;
                }

                RenderText();

                return true;

            default:
                return false;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // This runs on the preview pass, so arrows, page keys, Enter and Escape reach HandleKey
        // before the text box consumes them, for example caret moves on Up and Down.
        if (!e.Handled && HandleKey(e.Key))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    ///   The mouse wheel steps the value while focus is within the control. A wheel up steps up.
    /// </summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);

        // A Delta of zero carries no direction. Any nonzero Delta steps once per event, whatever
        // its size. Without focus, the wheel is left to scroll the surrounding view.
        if (e.Handled || e.Delta == 0 || !IsKeyboardFocusWithin)
        {
            return;
        }

        Step(e.Delta > 0 ? Increment : -Increment);

        e.Handled = true;
    }

    /// <summary>
    ///   Focus that lands on the control itself is passed on to the text box, with its text selected,
    ///   so the stepper is ready to type.
    /// </summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);

        // This applies only when focus lands on the host itself. Focus moving to the text box or
        // the buttons also passes through here and must not be redirected.
        if (!e.Handled && ReferenceEquals(e.NewFocus, this) && _textBox is not null)
        {
            _textBox.Focus();
            _textBox.SelectAll();

            e.Handled = true;
        }
    }

    public override void OnApplyTemplate()
    {
        // Handlers and bindings are removed from the previous template's parts, so a re-applied
        // template does not step twice per click or keep the old box alive.
        if (_textBox is not null)
        {
            _textBox.TextChanged -= HandleTextChanged;
            _textBox.LostKeyboardFocus -= HandleTextBoxLostKeyboardFocus;
            BindingOperations.ClearBinding(_textBox, AutomationProperties.NameProperty);
            BindingOperations.ClearBinding(_textBox, AutomationProperties.LabeledByProperty);
        }

        if (_increaseButton is not null)
        {
            _increaseButton.Click -= HandleIncreaseClick;
        }

        if (_decreaseButton is not null)
        {
            _decreaseButton.Click -= HandleDecreaseClick;
        }

        base.OnApplyTemplate();

        // Every part may be missing from a custom template. The casts give null in that case, and
        // each use below checks for it.
        _textBox = (GetTemplateChild(PartTextBox) as TextBox)!;
        _increaseButton = (GetTemplateChild(PartIncreaseButton) as ButtonBase)!;
        _decreaseButton = (GetTemplateChild(PartDecreaseButton) as ButtonBase)!;

        if (_textBox is not null)
        {
            _textBox.TextChanged += HandleTextChanged;
            _textBox.LostKeyboardFocus += HandleTextBoxLostKeyboardFocus;

            // The text box takes its automation name and label from this control.
            _textBox.SetBinding(AutomationProperties.NameProperty,
                                new Binding { Source = this, Path = new PropertyPath(AutomationProperties.NameProperty) });
            _textBox.SetBinding(AutomationProperties.LabeledByProperty,
                                new Binding { Source = this, Path = new PropertyPath(AutomationProperties.LabeledByProperty) });
        }

        if (_increaseButton is not null)
        {
            _increaseButton.Click += HandleIncreaseClick;
            // Names are set here so the glyph-only buttons read as words to screen readers.
            AutomationProperties.SetName(_increaseButton, "Increase");
        }

        if (_decreaseButton is not null)
        {
            _decreaseButton.Click += HandleDecreaseClick;
            AutomationProperties.SetName(_decreaseButton, "Decrease");
        }

        RenderText();
        UpdateButtonStates();
    }

    private void HandleIncreaseClick(object sender, RoutedEventArgs e)
    {
        Increase();
    }

    private void HandleDecreaseClick(object sender, RoutedEventArgs e)
    {
        Decrease();
    }

    private void HandleTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitText();
    }

    /// <summary>
    ///   Applies what the designer has typed while it stays parseable and in range, without losing the
    ///   caret; an unparseable or out-of-range entry waits for the commit.
    /// </summary>
    private void HandleTextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits apply live only while the text parses and already sits within range. Otherwise
        // coercion would clamp Value and rewrite the text under the caret; for example, typing
        // toward 150 with Maximum 100 would jump to "100" partway through. The re-entry check also
        // stops an edit triggered by this handler from starting another.
        if (_valueFromText || _textBox is null || !TryParse(_textBox.Text, out var number) || number < Minimum || number > Maximum)
        {
            return;
        }

        // While this flag is set, RenderText does nothing. That keeps the designer's own text and
        // caret in place: "1." parses as 1, and re-rendering it would strip the point being typed.
        _valueFromText = true;

        try
        {
            Value = number;
        }
        finally
        {
            // Reset in finally so that a throwing ValueChanged handler cannot leave rendering
            // suppressed for good.
            _valueFromText = false;
        }
    }

    private void UpdateButtonStates()
    {
        if (_increaseButton is not null)
        {
            // The buttons are disabled at the bounds, so a press that could not change the value
            // is not offered.
            _increaseButton.IsEnabled = Value < Maximum;
        }

        if (_decreaseButton is not null)
        {
            _decreaseButton.IsEnabled = Value > Minimum;
        }
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (NumericUpDown)d;

        // Text and buttons are brought up to date before listeners hear of the change, so a
        // handler reading the control sees them consistent.
        control.RenderText();
        control.UpdateButtonStates();

        var oldValue = (decimal)e.OldValue;
        var newValue = (decimal)e.NewValue;

        control.RaiseEvent(new RoutedPropertyChangedEventArgs<decimal>(oldValue, newValue, ValueChangedEvent));

        // Automation clients hear of the change through the range value pattern.
        if (UIElementAutomationPeer.FromElement(control) is NumericUpDownAutomationPeer peer)
        {
            peer.RaiseValueChanged(oldValue, newValue);
        }
    }

    private static object? ClampValue(DependencyObject d, object? baseValue)
    {
        var control = (NumericUpDown)d;

        // The upper bound is raised to at least Minimum because Math.Clamp throws when min exceeds
        // max. That can briefly be the case while Minimum and Maximum are being changed one after
        // the other.
        return Math.Clamp((decimal)baseValue!, control.Minimum, Math.Max(control.Minimum, control.Maximum));
    }

    private static void OnMinimumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Maximum is coerced before Value, so Value clamps against the updated Maximum. For
        // example, with Maximum 100 and Minimum raised to 150, Maximum becomes 150 first and Value
        // then lands on 150.
        d.CoerceValue(MaximumProperty);
        d.CoerceValue(ValueProperty);

        ((NumericUpDown)d).UpdateButtonStates();
    }

    private static object? ClampMaximum(DependencyObject d, object? baseValue)
    {
        // Keeps Maximum at or above Minimum. The base value is kept by the property system, so if
        // Minimum is later lowered, recoercing Maximum brings back what was set.
        return Math.Max((decimal)baseValue!, ((NumericUpDown)d).Minimum);
    }

    private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.CoerceValue(ValueProperty);

        ((NumericUpDown)d).UpdateButtonStates();
    }

    /// <summary>
    ///   Step sizes must be positive; anything else falls back to one, so Increase never becomes the
    ///   smaller of the two.
    /// </summary>
    private static object ClampStep(DependencyObject d, object baseValue)
    {
        // Zero and negative steps fall back to one. For example, Increment = -5 coerces to 1 and
        // Decrease still steps down.
        return (decimal)baseValue > decimal.Zero ? baseValue : decimal.One;
    }

    /// <summary>
    ///   Exposes the control as a spinner with a range value. Its value is the committed
    ///   <see cref="Value"/>: what the designer is typing before it is settled is no value yet.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new NumericUpDownAutomationPeer(this);
    }

    private sealed class NumericUpDownAutomationPeer
        : FrameworkElementAutomationPeer, IRangeValueProvider
    {
        public NumericUpDownAutomationPeer(NumericUpDown owner)
            : base(owner)
        {
        }

        private NumericUpDown Control => (NumericUpDown)Owner;

        protected override string GetClassNameCore()
        {
            return nameof(NumericUpDown);
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Spinner;
        }

        public override object? GetPattern(PatternInterface patternInterface)
        {
            return patternInterface is PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);
        }

        public void RaiseValueChanged(decimal oldValue, decimal newValue)
        {
            // Automation works in double, so values with more significant digits than a double
            // holds are reported rounded.
            RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)oldValue, (double)newValue);
        }

        double IRangeValueProvider.Value => (double)Control.Value;

        // Read-only only while the control is disabled.
        bool IRangeValueProvider.IsReadOnly => !IsEnabled();

        double IRangeValueProvider.Minimum => (double)Control.Minimum;

        double IRangeValueProvider.Maximum => (double)Control.Maximum;

        double IRangeValueProvider.SmallChange => (double)Control.Increment;

        double IRangeValueProvider.LargeChange => (double)Control.LargeIncrement;

        void IRangeValueProvider.SetValue(double value)
        {
            if (!IsEnabled())
            {
                throw new ElementNotEnabledException();
            }

            // Values outside the range, NaN and infinities are rejected.
            if (!double.IsFinite(value) || value < (double)Control.Minimum || value > (double)Control.Maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Outside the stepper's range.");
            }

            try
            {
                // The range check is done in double, so the cast back to decimal can still
                // overflow near decimal's extremes.
                Control.Value = (decimal)value;
            }
            catch (OverflowException)
            {
                // A double past decimal's range lands on the nearer bound.
                Control.Value = value > 0d ? Control.Maximum : Control.Minimum;
            }
        }
    }
}
