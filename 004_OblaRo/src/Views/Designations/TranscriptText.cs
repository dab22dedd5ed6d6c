using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Provides attached properties for rendering a transcript's text with
/// each match run inline, and the active-match run swapped to its own palette.
/// </summary>
/// <remarks>
/// <para>
/// Bind <see cref="LineProperty"/> on a <see cref="TextBlock"/> to an
/// <see cref="ITranscriptLineViewModel"/>; the attached behavior builds
/// inline runs from the line's item text and match info.
/// </para>
/// </remarks>
public static class TranscriptText {
    /// <summary>Identifies the <c>Line</c> attached property.</summary>
    public static readonly DependencyProperty LineProperty =
        DependencyProperty.RegisterAttached("Line", typeof(ITranscriptLineViewModel),
            typeof(TranscriptText),
            new PropertyMetadata(null, OnLineChanged));

    /// <summary>Identifies the <c>ActiveMatchBackground</c> attached property.</summary>
    public static readonly DependencyProperty ActiveMatchBackgroundProperty =
        DependencyProperty.RegisterAttached("ActiveMatchBackground", typeof(Brush),
            typeof(TranscriptText),
            new PropertyMetadata(null, OnPaletteChanged));

    /// <summary>Identifies the <c>ActiveMatchForeground</c> attached property.</summary>
    public static readonly DependencyProperty ActiveMatchForegroundProperty =
        DependencyProperty.RegisterAttached("ActiveMatchForeground", typeof(Brush),
            typeof(TranscriptText),
            new PropertyMetadata(null, OnPaletteChanged));

    /// <summary>
    /// Private so only this class installs or replaces the renderer; RenderCore compares against it
    /// to detect replacement.
    /// </summary>
    private static readonly DependencyProperty RendererProperty =
        DependencyProperty.RegisterAttached(nameof(Renderer), typeof(Renderer),
            typeof(TranscriptText), new PropertyMetadata(null));

    /// <summary>Gets the transcript line view model bound to the text.</summary>
    public static ITranscriptLineViewModel GetLine(DependencyObject obj) =>
        (ITranscriptLineViewModel)obj.GetValue(LineProperty);

    /// <summary>Sets the transcript line view model bound to the text.</summary>
    public static void SetLine(DependencyObject obj, ITranscriptLineViewModel value) =>
        obj.SetValue(LineProperty, value);

    /// <summary>Gets the background palette override for the active match.</summary>
    public static Brush? GetActiveMatchBackground(DependencyObject obj) =>
        (Brush?)obj.GetValue(ActiveMatchBackgroundProperty);

    /// <summary>Sets the background palette override for the active match.</summary>
    public static void SetActiveMatchBackground(DependencyObject obj, Brush? value) =>
        obj.SetValue(ActiveMatchBackgroundProperty, value);

    /// <summary>Gets the foreground palette override for the active match.</summary>
    public static Brush? GetActiveMatchForeground(DependencyObject obj) =>
        (Brush?)obj.GetValue(ActiveMatchForegroundProperty);

    /// <summary>Sets the foreground palette override for the active match.</summary>
    public static void SetActiveMatchForeground(DependencyObject obj, Brush? value) =>
        obj.SetValue(ActiveMatchForegroundProperty, value);

    /// <summary>
    /// Only TextBlock targets are handled; on any other element setting Line has no effect.
    /// </summary>
    private static void OnLineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not TextBlock textBlock) return;

        // Detach the previous renderer (if any) before installing a new one.
        if (textBlock.GetValue(RendererProperty) is Renderer previous) previous.Detach();

        if (e.NewValue is ITranscriptLineViewModel line) {
            var renderer = new Renderer(textBlock, line);
            textBlock.SetValue(RendererProperty, renderer);
            renderer.Render();
        }
        else {
            // Clearing the stored renderer also makes any render still queued for the old one
            // return early.
            textBlock.SetValue(RendererProperty, null);
            textBlock.Inlines.Clear();
        }
    }

    /// <summary>
    /// Palette changes before a Line is set find no renderer and are picked up by the first render
    /// after Line is assigned.
    /// </summary>
    private static void OnPaletteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d.GetValue(RendererProperty) is Renderer r) r.Render();
    }

    /// <summary>
    /// One instance per TextBlock and Line value; it is replaced, never reused, when Line changes.
    /// </summary>
    private sealed class Renderer {
        private readonly TextBlock _textBlock;
        private readonly ITranscriptLineViewModel _line;
        private INotifyPropertyChanged? _item;

        public Renderer(TextBlock textBlock, ITranscriptLineViewModel line) {
            _textBlock = textBlock;
            _line = line;

            // Weak subscriptions let the line view model outlive this renderer without keeping the
            // TextBlock alive through its event handlers.
            WeakEventManager<ITranscriptLineViewModel, EventArgs>
                .AddHandler(line, nameof(line.MatchInfoChanged), OnMatchInfoChanged);
            if (line is INotifyPropertyChanged lineNotify)
                PropertyChangedEventManager.AddHandler(lineNotify, OnLinePropertyChanged, nameof(line.Item));
            AttachItem();
        }

        public void Detach() {
            WeakEventManager<ITranscriptLineViewModel, EventArgs>
                .RemoveHandler(_line, nameof(_line.MatchInfoChanged), OnMatchInfoChanged);
            if (_line is INotifyPropertyChanged lineNotify)
                PropertyChangedEventManager.RemoveHandler(lineNotify, OnLinePropertyChanged,
                    nameof(_line.Item));
            DetachItem();
        }

        private void AttachItem() {
            // Item may be null; then nothing is subscribed and Render still runs with the line as
            // it stands.
            _item = _line.Item;
            if (_item is not null)
                PropertyChangedEventManager.AddHandler(_item, OnItemPropertyChanged, "Text");
        }

        /// <summary>
        /// Clearing _item after unsubscribing makes a second call a no-op, so Detach and a later
        /// Item swap can both call this.
        /// </summary>
        private void DetachItem() {
            if (_item is not null) {
                PropertyChangedEventManager.RemoveHandler(_item, OnItemPropertyChanged,
                    "Text");
                _item = null;
            }
        }

        private void OnMatchInfoChanged(object? sender, EventArgs e) => Render();

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e) => Render();

        /// <summary>
        /// Only raised for the Item property, so the Text subscription is moved to the new item
        /// before re-rendering; otherwise edits to the new item's text would not redraw.
        /// </summary>
        private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e) {
            // The line's Item swapped — rebind to the new model and re-render.
            DetachItem();
            AttachItem();
            Render();
        }

        public void Render() {
            if (_textBlock.Dispatcher.CheckAccess()) RenderCore();
            else _textBlock.Dispatcher.InvokeAsyncChecked(RenderCore, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Runs on the UI thread only; Render marshals here when a change is raised from another
        /// thread, so the Inlines edit below never happens off the dispatcher.
        /// </summary>
        private void RenderCore() {
            // Guard against a stale renderer — a later Line assignment
            // may have installed a new one before this queued callback ran.
            if (!ReferenceEquals(_textBlock.GetValue(RendererProperty), this)) return;

            // The first palette entry is passed as null; only the active-match colours are set
            // here, falling back to yellow background and black foreground when no brush is
            // attached.
            var palette = new TranscriptMatchRuns.Palette(
                null,
                TranscriptText.GetActiveMatchBackground(_textBlock) ?? Brushes.Yellow,
                TranscriptText.GetActiveMatchForeground(_textBlock) ?? Brushes.Black
            );
            List<Run> runs = TranscriptMatchRuns.Build(_line, palette);
            // Clear before AddRange so each render replaces the whole text; without it, every
            // change would append another copy of the line.
            _textBlock.Inlines.Clear();
            _textBlock.Inlines.AddRange(runs);
        }
    }
}
