/*
 * Setting a non-null priority hooks the TextBlock while it is loaded: a value-changed listener on
 * Text and an IsVisibleChanged handler both lead to Speak, which passes the current text and
 * priority to UiaAnnouncer.Say. Setting null detaches everything.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Messaging;
using OblaRo.Services;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Announces a TextBlock's text whenever it changes, and again when it becomes visible.
/// </summary>
public static class LiveText
{
    public static readonly DependencyProperty AnnounceProperty =
        DependencyProperty.RegisterAttached(
            "Announce",
            typeof (AnnouncementPriority?),
            typeof (LiveText),
            new PropertyMetadata(null, OnAnnounceChanged));

    // A descriptor rather than the CLR event, since TextBlock.Text has no change event.
    private static readonly DependencyPropertyDescriptor TextDescriptor =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof (TextBlock))!;

    public static AnnouncementPriority? GetAnnounce(DependencyObject element)
    {
        return (AnnouncementPriority?) element.GetValue(AnnounceProperty);
    }

    public static void SetAnnounce(DependencyObject element, AnnouncementPriority? value)
    {
        element.SetValue(AnnounceProperty, value);
    }

    private static void OnAnnounceChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
        {
            return;
        }

        // Detaching first means setting the property again never adds a second handler, and a
        // change to null leaves nothing attached.
        textBlock.Loaded -= OnLoaded;
        textBlock.Unloaded -= OnUnloaded;
        Unhook(textBlock);

        if (e.NewValue is not null)
        {
            textBlock.Loaded += OnLoaded;
            textBlock.Unloaded += OnUnloaded;

            // Loaded has already fired for an element that is loaded when the property is set, so
            // it is hooked here instead.
            if (textBlock.IsLoaded)
            {
                Hook(textBlock);
            }
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        Hook((TextBlock) sender);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Unhook((TextBlock) sender);
    }

    private static void Hook(TextBlock textBlock)
    {
        // Hook can run both from OnAnnounceChanged and from a later Loaded, so clearing first
        // keeps one subscription of each.
        Unhook(textBlock);

        TextDescriptor.AddValueChanged(textBlock, OnTextChanged);

        textBlock.IsVisibleChanged += OnIsVisibleChanged;
    }

    private static void Unhook(TextBlock textBlock)
    {
        TextDescriptor.RemoveValueChanged(textBlock, OnTextChanged);
        textBlock.IsVisibleChanged -= OnIsVisibleChanged;
    }

    private static void OnTextChanged(object? sender, EventArgs e)
    {
        Speak(sender as TextBlock);
    }

    private static void OnIsVisibleChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Only a change to visible speaks, so text that changed while hidden is read once it is
        // shown.
        if (e.NewValue is true)
        {
            Speak(sender as TextBlock);
        }
    }

    private static void Speak(TextBlock? textBlock)
    {
        // A text change on a hidden block stays silent.
        if (textBlock is null || !textBlock.IsVisible)
        {
            return;
        }

        // The priority is read at speak time, so a changed priority applies to the next
        // announcement.
        if (GetAnnounce(textBlock) is not { } priority)
        {
            return;
        }

        UiaAnnouncer.Say(textBlock.Text, priority);
    }
}
