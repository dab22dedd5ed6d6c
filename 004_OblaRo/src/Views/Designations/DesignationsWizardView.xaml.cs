/*
 * Keeps a rich-text editor and the wizard view model's Lines in step, one paragraph per line, and
 * forwards the pickers and buttons to the view model. Attaching a view model subscribes to its
 * LinesRequested event and to changes of its Lines, then fills the editor. Editor text reaches the
 * view model only when it raises LinesRequested; any change to Lines flows back by rebuilding the
 * whole document. A flag marks the view's own writes so neither direction echoes into the other,
 * and caret moves made while writing are not reported.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// The designations wizard: a text editor holding one wizard line per paragraph, and the tree the
/// lines build. The editor hands its lines to the view model whenever it asks for them.
/// </summary>
[ServiceRegistration]
public partial class DesignationsWizardView : DesignationsWizardViewBase
{
    /// <summary>
    /// True while the view itself is changing the editor or the Lines collection; the change and
    /// selection handlers check it to ignore their own echoes.
    /// </summary>
    private bool _isWritingLines;

    /// <summary>
    /// Initializes a new instance of the <see cref="DesignationsWizardView"/> class.
    /// </summary>
    public DesignationsWizardView()
    {
        InitializeComponent();
        DataObject.AddPastingHandler(Editor, HandlePaste);
        DataObject.AddCopyingHandler(Editor, HandleCopy);
    }

    /// <summary>
    /// Null when the attached view model is not the concrete DesignationsWizardViewModel; the
    /// picker and button handlers then do nothing.
    /// </summary>
    private DesignationsWizardViewModel? Model => ViewModel as DesignationsWizardViewModel;

    public override void OnViewModelAttached(IViewModel viewModel)
    {
        base.OnViewModelAttached(viewModel);

        if (viewModel is IDesignationsWizardViewModel wizard)
        {
            wizard.LinesRequested += HandleLinesRequested;
            wizard.Lines.CollectionChanged += HandleLinesChanged;
            // The editor is filled at once from the lines already present, since no change event
            // has announced them.
            WriteLines(wizard);
        }
    }

    /// <summary>
    /// The editor's paragraphs become the view model's lines, one line for each paragraph.
    /// </summary>
    private void HandleLinesRequested(object? sender, EventArgs e)
    {
        if (ViewModel is not { } wizard) return;

        // Trailing breaks are trimmed so the break after the last paragraph adds no empty line,
        // while breaks in between are kept. Example: paragraphs "A", "", "B" give the lines "A",
        // "", "B"; trailing empty paragraphs are dropped.
        var text = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd).Text.TrimEnd('\r', '\n');
        // An empty editor gives no lines at all rather than the single empty string Split would
        // return.
        var lines = text.Length == 0 ? [] : text.Split(["\r\n", "\n"], StringSplitOptions.None);

        // Held across SetItems so the CollectionChanged it raises does not rebuild the editor the
        // text came from.
        _isWritingLines = true;
        try
        {
            wizard.Lines.SetItems(lines.Select(wizard.CreateLine).ToReadOnly());
        }
        finally
        {
            _isWritingLines = false;
        }
    }

    private void HandleLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!_isWritingLines && ViewModel is { } wizard)
        {
            WriteLines(wizard);
        }
    }

    private void WriteLines(IDesignationsWizardViewModel wizard)
    {
        _isWritingLines = true;
        try
        {
            // The document is rebuilt from plain runs, so no formatting from earlier edits is
            // kept.
            Editor.Document.Blocks.Clear();
            foreach (var line in wizard.Lines.ReadOnly)
            {
                Editor.Document.Blocks.Add(new Paragraph(new Run(line.Text)));
            }
        }
        finally
        {
            _isWritingLines = false;
        }
    }

    /// <summary>
    /// The caret's offset counts four symbols for each paragraph and run, as the view model's
    /// insertion index does.
    /// </summary>
    private void HandleEditorSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (!_isWritingLines && ViewModel is { } wizard)
        {
            // Skipped while the view writes, since rebuilding the document moves the caret.
            wizard.InsertionIndex = Editor.Document.ContentStart.GetOffsetToPosition(Editor.CaretPosition);
        }
    }

    private void HandlePaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(DataFormats.UnicodeText) is string text)
        {
            // Only text pasted in the Unicode format is rewritten; the new data object carries
            // just that format, so other pasted formats are dropped.
            e.DataObject = new DataObject(DataFormats.UnicodeText, DesignationsWizardPaste.KeepOnOwnLines(text, Editor));
        }
    }

    private void HandleCopy(object sender, DataObjectCopyingEventArgs e)
    {
        // Replaces the Unicode text on the copied data with the tab-delimited form of the selected
        // text; other formats already set stay.
        e.DataObject.SetData(DataFormats.UnicodeText, DesignationsWizardCopy.ToTabDelimited(Editor.Selection.Text));
    }

    private void HandleScriptPicked(object sender, SelectionChangedEventArgs e)
    {
        if (ScriptPicker.SelectedItem is RecordOption<DesignationScript> option)
        {
            // Clearing the selection lets the same option be picked again; the SelectionChanged
            // this raises finds no RecordOption and returns.
            ScriptPicker.SelectedItem = null;
            Model?.SetScript(option.Value).HandleFaulted(LogAspect.View);
        }
    }

    private void HandleDepositionPicked(object sender, SelectionChangedEventArgs e)
    {
        if (DepositionPicker.SelectedItem is RecordOption<Deposition> option)
        {
            DepositionPicker.SelectedItem = null;
            Model?.SetDeposition(option.Value).HandleFaulted(LogAspect.View);
        }
    }

    private void HandleHighlighterPicked(object sender, SelectionChangedEventArgs e)
    {
        if (HighlighterPicker.SelectedItem is RecordOption<Highlighter> option)
        {
            HighlighterPicker.SelectedItem = null;
            Model?.SetHighlighter(option.Value);
        }
    }

    private void HandleNewListClick(object sender, RoutedEventArgs e) => Model?.AddNewScript().HandleFaulted(LogAspect.View);

    private void HandleImportClick(object sender, RoutedEventArgs e) => Model?.AddImportedScript().HandleFaulted(LogAspect.View);

    private void HandlePreviewClick(object sender, RoutedEventArgs e) => Model?.BuildTree().HandleFaulted(LogAspect.View);

    private void HandleSortClick(object sender, RoutedEventArgs e) => Model?.SortScenes(true, true, true).HandleFaulted(LogAspect.View);

    private void HandleRemoveOverlapsClick(object sender, RoutedEventArgs e) => Model?.RemoveOverlaps().HandleFaulted(LogAspect.View);

    private void HandleMergeClick(object sender, RoutedEventArgs e) => Model?.MergePageToPage().HandleFaulted(LogAspect.View);

    private void HandleCopyMessagesClick(object sender, RoutedEventArgs e) => Model?.CopyWarningsErrorsToClipboard().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Defines base class for all <see cref="DesignationsWizardView"/> types.
/// </summary>
public abstract class DesignationsWizardViewBase : DialogViewBase<IDesignationsWizardViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DesignationsWizardViewBase"/> class.
    /// </summary>
    protected DesignationsWizardViewBase()
    {
    }
}
