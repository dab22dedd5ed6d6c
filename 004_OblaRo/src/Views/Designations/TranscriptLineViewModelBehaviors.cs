/*
 * Keeps a RichTextBox and a transcript line view model in step in both directions. Setting Line,
 * or the line raising MatchInfoChanged, rebuilds the box's document from TranscriptMatchRuns with
 * the edit-dialog palette. A user edit raises TextChanged, which is throttled through the
 * AsyncNotifier and then dispatched to UpdateLinesFromText; that method writes the plain text into
 * the line's item. IsUpdatingLines is set only while that write runs, so events fired by the write
 * neither rebuild the document nor queue another parse.
 */
namespace OblaRo.Views.Designations;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaRo.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

using Microsoft.Xaml.Behaviors;

using OblaRo.Extensions;

using ViewModels.Designations;

public partial class TranscriptLineViewModelBehaviors : Behavior<RichTextBox>, ISender, INotify, INotifyPropertyChanged
{
    #region Construction

    public TranscriptLineViewModelBehaviors() => Notifier = new(this);

    #endregion

    #region Attached Properties

    public static readonly DependencyProperty LineProperty = DependencyProperty.RegisterAttached(
        nameof(Line),
        typeof(ITranscriptLineViewModel),
        typeof(TranscriptLineViewModelBehaviors),
        new UIPropertyMetadata(default(DependencyObject), LinePropertyChanged));

    public static ITranscriptLineViewModel GetLine(DependencyObject obj) =>
        (ITranscriptLineViewModel)obj.GetValue(LineProperty);

    public static void SetLine(DependencyObject obj, ITranscriptLineViewModel value) =>
        obj.SetValue(LineProperty, value);

    public ITranscriptLineViewModel Line { get => GetLine(this); set => SetValue(LineProperty, value); }

    public ITranscriptLineViewModel GetLine() => GetLine(this);

    public void SetLine(ITranscriptLineViewModel value) => SetLine(this, value);

    public event PropertyChangedEventHandler PropertyChanged;

    PropertyChangedEventHandler ISender.PropertyChanged => PropertyChanged;

    #endregion

    #region Event Handlers

    private readonly TimeSpan _buffer = TimeSpan.FromMilliseconds(250);
    private Paragraph _paragraph;

    public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false) => Notifier.BeginSynchronizationScope();
    public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false) => Notifier.BeginSuspensionScope();

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.TextChanged += AssociatedObject_TextChanged;
        // Rendering on attach covers a Line that was set before any box was present to draw into.
        CopyLinesToXaml();
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.TextChanged -= AssociatedObject_TextChanged;
    }

    private void ParseTextToLines() => Dispatcher.InvokeAsyncChecked(UpdateLinesFromText, DispatcherPriority.Normal);

    private void CopyLinesToXaml()
    {
        if (IsUpdatingLines)
        {
            return;
        }

        // The box is emptied first, so a null line leaves it blank rather than still showing the
        // previous line.
        AssociatedObject?.Document?.Blocks?.Clear();
        if (GetLine() is not ITranscriptLineViewModel line) { return; }
        if (AssociatedObject is not RichTextBox rt) { return; }

        var doc = rt.Document;
        if (doc == null)
        {
            doc = new();
            rt.Document = doc;
        }

        // After the clear no paragraph is left, so a fresh one is added in practice; all runs go
        // into this single paragraph.
        if (doc.Blocks?.OfType<Paragraph>().FirstOrDefault() is not Paragraph p)
        {
            p = new();
            doc.Blocks?.Add(p);
        }

        p.Inlines.Clear();
        p.Inlines.AddRange(TranscriptMatchRuns.Build(line, TranscriptMatchRuns.Palette.EditDialog));
    }

    private void AssociatedObject_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Rebuilds made by CopyLinesToXaml also raise TextChanged and pass through here; the later
        // parse finds the text unchanged and returns.
        if (!IsUpdatingLines)
        {
            Notifier.InvokeThrottled(ParseTextToLines, 500, true);
        }
    }

    private void LineMatchInfoChanged(object sender, EventArgs e)
    {
        if (!IsUpdatingLines)
        {
            // The rebuild is queued on the dispatcher at Normal priority rather than run inside
            // the event.
            Dispatcher.InvokeAsyncChecked(CopyLinesToXaml, DispatcherPriority.Normal);
        }
    }

    #endregion

    protected AsyncNotifier Notifier { get; }

    /// <summary>
    /// Unsubscribes from the old line before subscribing to the new one, so a replaced line no
    /// longer redraws this box; a null new value still redraws, which blanks the box.
    /// </summary>
    public static void LinePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not TranscriptLineViewModelBehaviors bc)
        {
            return;
        }

        if (e.OldValue is ITranscriptLineViewModel oldViewModel)
        {
            oldViewModel.MatchInfoChanged -= bc.LineMatchInfoChanged;
        }

        if (e.NewValue is ITranscriptLineViewModel newViewModel)
        {
            newViewModel.MatchInfoChanged += bc.LineMatchInfoChanged;
        }

        bc.CopyLinesToXaml();
    }

    private bool IsUpdatingLines { get; set; }

    /// <summary>
    /// Writes the box's text back into the line, marking it modified when the text changed.
    /// </summary>
    private void UpdateLinesFromText()
    {
        if (AssociatedObject?.Document is not FlowDocument doc || GetLine() is not ITranscriptLineViewModel line || line.Item is null)
        {
            return;
        }

        // TextRange text ends with the paragraph break, so trailing CR/LF is trimmed: a box
        // showing "Yes." reads as "Yes.\r\n", which trims to "Yes." and matches an unchanged item.
        string text = new TextRange(doc.ContentStart, doc.ContentEnd).Text.TrimEnd('\r', '\n');
        // A null item text counts as empty, so an empty box does not mark a null-text item
        // modified.
        if (text == (line.Item.Text ?? string.Empty))
        {
            return;
        }

        // The flag is set around the write so MatchInfoChanged or TextChanged raised by it is
        // ignored; finally clears it even if a setter throws.
        IsUpdatingLines = true;
        try
        {
            line.Item.Text = text;
            line.IsTextModified = true;
            line.RaisePropertyChanged();
        }
        finally
        {
            IsUpdatingLines = false;
        }
    }

    public bool IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;
}
