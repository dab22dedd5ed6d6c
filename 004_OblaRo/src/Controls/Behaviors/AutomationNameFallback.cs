using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using OblaRo.Commands;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Gives buttons and menu items an automation name when WPF supplies none. Text shown inside
/// a panel becomes the name; otherwise it comes from the command's display name, then from
/// the tooltip. Text WPF already reads on its own and a name already set are left alone.
/// </summary>
public static class AutomationNameFallback
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached (
            "IsEnabled",
            typeof (bool),
            typeof (AutomationNameFallback),
            new PropertyMetadata(false, OnIsEnabledChanged));

    // Marks an element whose name was set by this fallback.
    private static readonly DependencyProperty IsAppliedProperty =
        DependencyProperty.RegisterAttached (
            "IsApplied",
            typeof (bool),
            typeof (AutomationNameFallback),
            new PropertyMetadata(false));

    private static readonly NameConverter Converter = new NameConverter();

    /// <summary>
    /// Set to 1 by the first Register call and never cleared; Interlocked keeps two racing calls
    /// from both registering.
    /// </summary>
    private static int _isRegistered;

    /// <summary>
    /// Enables the fallback for every button and menu item without enabling it element by
    /// element. Safe to call more than once; only the first call registers.
    /// </summary>
    public static void Register()
    {
        if (Interlocked.Exchange(ref _isRegistered, 1) == 1)
        {
            return;
        }

        var loaded = new RoutedEventHandler(OnLoaded);
        var resized = new SizeChangedEventHandler(OnSizeChanged);

        foreach (var type in new[]
        {
            typeof (ButtonBase),
            typeof (MenuItem),
        })
        {
            // The final true lets the handler run even when the event was already marked handled.
            EventManager.RegisterClassHandler(type, FrameworkElement.LoadedEvent, loaded, true);
            // Names are checked again on every resize too, so content swapped after load is still
            // picked up.
            EventManager.RegisterClassHandler(type, FrameworkElement.SizeChangedEvent, resized, true);
        }
    }

    public static bool GetIsEnabled(DependencyObject element)
    {
        return (bool) element.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(DependencyObject element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    private static void OnIsEnabledChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        // Removed first so that turning the property on again never adds a second handler.
        element.Loaded -= OnLoaded;

        if (e.NewValue is true)
        {
            element.Loaded += OnLoaded;

            // Loaded has already fired for an element that is loaded, so it is applied at once.
            if (element.IsLoaded)
            {
                Apply(element);
            }
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyTo(sender);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyTo(sender);
    }

    private static void ApplyTo(object sender)
    {
        // Split buttons are passed over here and never get a name from this fallback.
        if (sender is FrameworkElement element and not SplitToggleButton)
        {
            Apply(element);
        }
    }

    internal static void Apply(FrameworkElement element)
    {
        // A name this fallback set itself does not count as the element's own, so it can be
        // refreshed.
        var applied = (bool) element.GetValue(IsAppliedProperty);

        if (!applied && HasOwnName(element))
        {
            return;
        }

        var shown = ShownText(element);

        if (shown.Kind == ShownTextKind.Native)
        {
            // WPF reads this content on its own.
            return;
        }

        // Text shown inside a panel becomes the name.
        if (shown.Kind == ShownTextKind.InsidePanel)
        {
            // A binding on the name is never replaced; SetCurrentValue leaves a local value or
            // style in place.
            if (!BindingOperations.IsDataBound(element, AutomationProperties.NameProperty))
            {
                element.SetCurrentValue(AutomationProperties.NameProperty, shown.Text);
                element.SetValue(IsAppliedProperty, true);
            }

            return;
        }

        // A binding already added by this fallback stays as it is; without a command or tooltip it
        // would only give an empty name.
        if (applied || !HasCommandOrToolTip(element))
        {
            return;
        }

        // Binds instead of copying, so the name follows a later change to the command or tooltip;
        // it is empty when the binding fails.
        var binding = new MultiBinding
        {
            Converter = Converter,
            Mode = BindingMode.OneWay,
            FallbackValue = string.Empty,
        };

        // The path resolves only for a command that has a DisplayName; otherwise the converter
        // gets no string and falls back to the tooltip.
        binding.Bindings.Add(new Binding("Command.DisplayName")
        {
            Source = element,
            Mode = BindingMode.OneWay,
        });

        binding.Bindings.Add(new Binding(nameof (FrameworkElement.ToolTip))
        {
            Source = element,
            Mode = BindingMode.OneWay,
        });

        BindingOperations.SetBinding(
            element,
            AutomationProperties.NameProperty,
            binding);

        element.SetValue(IsAppliedProperty, true);
    }

    /// <summary>
    /// Order of choice: visible text that is not blank, then the command's display name if it is
    /// not empty, then the tooltip text, else an empty string.
    /// </summary>
    public static string ResolveName(
        FrameworkElement element,
        string text,
        object command)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        if (command is ICommandBase cmd)
        {
            var friendly = cmd.DisplayName;

            if (friendly is { Length: > 0 })
            {
                return friendly;
            }
        }

        return ToolTipText(element.ToolTip) ?? string.Empty;
    }

    private static bool HasOwnName(FrameworkElement element)
    {
        // Any of a set name, a bound name, a label element or a bound label counts as the
        // element's own name.
        return !string.IsNullOrEmpty(AutomationProperties.GetName(element)) ||
               BindingOperations.IsDataBound(element, AutomationProperties.NameProperty) ||
               AutomationProperties.GetLabeledBy(element) != null ||
               BindingOperations.IsDataBound(element, AutomationProperties.LabeledByProperty);
    }

    private static bool HasCommandOrToolTip(FrameworkElement element)
    {
        if (element.ToolTip != null ||
            BindingOperations.IsDataBound(
                element,
                FrameworkElement.ToolTipProperty))
        {
            return true;
        }

        if (element is ICommandSource { Command: not null })
        {
            return true;
        }

        // A bound command whose value is still null counts, since the binding may fill it in
        // later.
        return element is ButtonBase && BindingOperations.IsDataBound(
                                    element,
                                    ButtonBase.CommandProperty) ||
               element is MenuItem && BindingOperations.IsDataBound(
                                  element,
                                  MenuItem.CommandProperty);
    }

    /// <summary>What the content of an item control shows, and whether it is readable on its own.</summary>
    private readonly record struct Shown (ShownTextKind Kind, string Text);

    private enum ShownTextKind
    {
        /// <summary>Nothing shown, or nothing that can be read as text.</summary>
        None,

        /// <summary>Content WPF reads on its own, such as a string, TextBlock or AccessText.</summary>
        Native,

        /// <summary>Text inside a panel.</summary>
        InsidePanel,
    }

    private static Shown ShownText(FrameworkElement element)
    {
        // The header is checked before the content, because a headered control shows its header as
        // its text.
        object? content = element switch
        {
            HeaderedItemsControl { Header: var header } => header,
            HeaderedContentControl { Header: var header } => header,
            ContentControl { Content: var value } => value,
            _ => null,
        };

        switch (content)
        {
            case null:
                return new Shown(ShownTextKind.None, string.Empty);

            // Whitespace alone counts as nothing shown, so a command or tooltip can supply the
            // name.
            case string header:
                return new Shown(
                    string.IsNullOrWhiteSpace(header) ? ShownTextKind.None : ShownTextKind.Native,
                    header);

            case TextBlock:
            case AccessText:
                return new Shown(ShownTextKind.Native, string.Empty);

            // Any other element tree: its visible text parts are trimmed and joined with single
            // spaces, for example "Save" and " all " give "Save all".
            case DependencyObject root:
            {
                var text = string.Join(
                    " ",
                    CollectText(root)
                        .Where(part => !string.IsNullOrWhiteSpace(part))
                        .Select(part => part.Trim()));

                return new Shown(
                    text.Length == 0 ? ShownTextKind.None : ShownTextKind.InsidePanel,
                    text);
            }

            // Other values are taken as content WPF reads on its own, and no name is added.
            default:
                return new Shown(ShownTextKind.Native, string.Empty);
        }
    }

    /// <summary>
    /// Text in an element's logical tree, in order. Elements that are not visible are left
    /// out, and controls inside are not entered.
    /// </summary>
    private static IEnumerable<string> CollectText(DependencyObject node)
    {
        // Collapsed and hidden subtrees are skipped, so text the user cannot see is never read.
        if (node is UIElement { Visibility: not Visibility.Visible } element)
        {
            yield break;
        }

        switch (node)
        {
            case TextBlock textBlock:
                yield return PlainText(textBlock);

                yield break;

            case AccessText accessText:
                yield return StripAccessKey(accessText.Text);

                yield break;

            case Label { Content: string labelText }:
                yield return StripAccessKey(labelText);

                yield break;

            case Run run:
                yield return run.Text;

                yield break;

            // The text of a nested control is never taken into this element's name.
            case ButtonBase:
            case Menu:
            case ContextMenu:
            case ToolTip:
                // A control inside reads as itself.
                yield break;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            foreach (var text in CollectText(child))
            {
                yield return text;
            }
        }
    }

    /// <summary>
    /// What a TextBlock reads as: its Text, or its inlines for one that uses them instead.
    /// </summary>
    private static string PlainText(TextBlock textBlock)
    {
        // An empty Text falls back to the inlines, with a LineBreak read as a space.
        return string.IsNullOrEmpty(textBlock.Text)
            ? string.Concat(textBlock.Inlines.Select(InlineText))
            : textBlock.Text;
    }

    private static string InlineText(Inline inline)
    {
        return inline switch
        {
            Run run => run.Text,
            Span span => string.Concat(span.Inlines.Select(InlineText)),
            LineBreak => " ",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Removes the accelerator marker, which Narrator would otherwise read aloud.
    /// </summary>
    private static string StripAccessKey(string text)
    {
        // Only the first underscore is removed; for example "_File" reads "File" and "a_b_c" reads
        // "ab_c".
        int index = text.IndexOf('_');

        return index < 0 ? text : text.Remove(index, 1);
    }

    /// <summary>
    /// The text a tooltip reads as, or null when it has none.
    /// </summary>
    internal static string? ToolTipText(object? toolTip)
    {
        string? text = toolTip switch
        {
            string s => s,
            ToolTip { Content: string content } => content,
            ToolTip { Content: DependencyObject root } => string.Join(" ", CollectText(root)),
            TextBlock textBlock => PlainText(textBlock),
            DependencyObject dependency => string.Join(" ", CollectText(dependency)),
            _ => null,
        };

        // Text of only whitespace comes back as null, the same as no tooltip.
        text = text?.Trim();

        return string.IsNullOrEmpty(text) ? null : text;
    }

    private sealed class NameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // values[0] holds the command's display name and values[1] the tooltip, in the order
            // they were added to the binding.
            if (values.Length > 0 && values[0] is string command && command.Length > 0)
            {
                return command;
            }

            return values.Length > 1 ? ToolTipText(values[1]) ?? string.Empty : string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The name is bound one way only, so nothing is ever converted back.
            throw new NotSupportedException();
        }
    }
}
