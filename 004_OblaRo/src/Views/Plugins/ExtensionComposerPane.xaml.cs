using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Rendering;
using OblaRo.Plugins;
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Views.Plugins;

/// <summary>
/// Code-behind for the extension composer. The script lives in AvalonEdit, whose text is not a bindable
/// property. This pane forwards the text to the view-model and keeps the document in step with it. Each
/// installed extension is one entry in the Open... dropdown, and every sample script appears under New...
/// The pane doesn't know the view-model's concrete type, so members are reached through an interface.
/// </summary>
public partial class ExtensionComposerPane : UserControl
{
    // Code-completion state. _activeCompletions is the list most recently shown;
    // _syncingScript stops the editor->model forwarding from re-entering while a model change is being pushed in.
    private PluginCompletions? _activeCompletions;
    private bool _syncingScript;

    /// <summary>
    /// AvalonEditXpfSupport.EnsureInitialized runs once per type, before any instance's
    /// InitializeComponent creates the editor.
    /// </summary>
    static ExtensionComposerPane()
    {
        AvalonEditXpfSupport.EnsureInitialized();
    }

    public ExtensionComposerPane()
    {
        InitializeComponent();
        AvalonEditXpfSupport.Configure(ScriptEditor);
        ExtensionScriptHighlighting.Apply(ScriptEditor);
        ScriptEditor.TextChanged += HandleEditorTextChanged;
        ScriptEditor.TextArea.PreviewKeyDown += HandleEditorKeyDown;
        ScriptEditor.TextArea.TextEntering += HandleTextEntering;
        ScriptEditor.TextArea.TextEntered += HandleTextEntered;
        ScriptEditor.TextArea.LostKeyboardFocus += (_, _) => CloseCompletion();
        DataContextChanged += HandleDataContextChanged;
    }

    private IExtensionComposerViewModel? Model => DataContext as IExtensionComposerViewModel;

    /// <summary>
    /// Handlers are detached from the old model before attaching to the new one, so a pane that is
    /// given a new DataContext never keeps reacting to a model it no longer shows.
    /// </summary>
    private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyPropertyChanged oldModel)
            oldModel.PropertyChanged -= HandleModelPropertyChanged;
        if (e.OldValue is IExtensionComposerViewModel oldComposer)
            oldComposer.InstalledPlugins.ItemsChanged -= HandleInstalledPluginsChanged;
        if (e.NewValue is INotifyPropertyChanged newModel)
            newModel.PropertyChanged += HandleModelPropertyChanged;
        if (e.NewValue is IExtensionComposerViewModel newComposer)
            newComposer.InstalledPlugins.ItemsChanged += HandleInstalledPluginsChanged;
        // All three refills run on every DataContext change, including a change to null, where
        // each of them clears or leaves the editor and menus as they are.
        SyncEditorFromModel();
        FillTemplatesMenu();
        FillOpenMenu();
    }

    /// <summary>
    /// ItemsChanged is not assumed to arrive on the UI thread, so the rebuild is queued on the
    /// Dispatcher rather than touching OpenMenu directly.
    /// </summary>
    private void HandleInstalledPluginsChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(new Action(FillOpenMenu));

    /// <summary>
    /// Fills Open... with the installed extensions and the folder they're saved in, the same folder an AI coding
    /// assistant is pointed at, whose guide (CLAUDE.md) sits alongside them.
    /// </summary>
    private void FillOpenMenu()
    {
        OpenMenu.Items.Clear();
        if (Model is not { } model) return;
        var installed = model.InstalledPlugins.ReadOnly.ToList();
        // The disabled placeholder is added in addition to the loop, which adds nothing for an
        // empty list, and the folder item below is always present.
        if (installed.Count == 0)
        {
            OpenMenu.Items.Add(new MenuItem { Header = "No extensions installed", IsEnabled = false });
        }
        AddInstalledItems(installed);
        OpenMenu.Items.Add(new Separator());
        var folderItem = new MenuItem
        {
            Header = "Open Extensions Folder",
            ToolTip = "Show the folder the extensions are saved in. An AI coding assistant started there finds its guide, CLAUDE.md.",
        };
        folderItem.Click += (_, _) => Model?.OpenExtensionsFolder();
        OpenMenu.Items.Add(folderItem);
    }

    private void AddInstalledItems(IReadOnlyList<InstalledPlugin> plugins)
    {
        foreach (var plugin in plugins)
        {
            var item = new MenuItem
            {
                // "_" is WPF's accelerator marker, which would turn "My_Plugin" into Alt+P. Escape it.
                Header = plugin.Name.Replace("_", "__"),
                ToolTip = string.IsNullOrWhiteSpace(plugin.Manifest.Description) ? null : plugin.Manifest.Description,
            };
            // The automation name keeps the unescaped name, so screen readers never hear the
            // doubled underscores.
            AutomationProperties.SetName(item, plugin.Name);
            item.Click += (_, _) => Model?.Open(plugin);
            OpenMenu.Items.Add(item);
        }
    }

    private void HandleImportClick(object sender, RoutedEventArgs e)
    {
        Model?.ImportPackage();
    }

    private void HandleNewExtensionClick(object sender, RoutedEventArgs e)
    {
        Model?.NewPlugin();
    }

    private void HandleSaveClick(object sender, RoutedEventArgs e) => Model?.Save();

    private void HandleRunClick(object sender, RoutedEventArgs e) => Model?.Run();

    private void HandleClearOutputClick(object sender, RoutedEventArgs e) => Model?.ClearOutput();

    private void HandleLoadSelectedClick(object sender, RoutedEventArgs e) => Model?.LoadSelected();

    private void HandleExportSelectedClick(object sender, RoutedEventArgs e) => Model?.ExportSelected();

    private void HandleDeleteSelectedClick(object sender, RoutedEventArgs e) => Model?.DeleteSelected();

    private void HandleAddLibraryClick(object sender, RoutedEventArgs e) => Model?.AddLibrary();

    private void HandleRemoveLibraryClick(object sender, RoutedEventArgs e)
    {
        if (LibraryList.SelectedItem is ExtensionLibraryItem library)
            Model?.RemoveLibrary(library);
    }

    private void HandleRefreshLibrariesClick(object sender, RoutedEventArgs e) => Model?.RefreshLibraries();

    /// <summary>
    /// Builds the template menu from the view-model's sample catalogue, grouped by kind.
    /// </summary>
    private void FillTemplatesMenu()
    {
        TemplatesMenu.Items.Clear();
        if (Model is not { } model) return;
        var groups = new[]
        {
            (Label: "REPORTS", Kind: ExtensionKind.Report),
            (Label: "EXPORTS", Kind: ExtensionKind.Export),
        };
        // Only these two kinds are listed; samples of any other kind never appear under New...
        foreach (var (label, kind) in groups)
        {
            var samples = model.Samples.Where(s => s.Kind == kind).ToList();
            if (samples.Count == 0) continue;
            // A separator goes only between groups, never before the first one or after a group
            // that was skipped for having no samples.
            if (TemplatesMenu.Items.Count > 0) TemplatesMenu.Items.Add(new Separator());
            TemplatesMenu.Items.Add(new MenuItem
            {
                Header = label,
                FontSize = 11,
                FontWeight = FontWeights.DemiBold,
                IsEnabled = false,
            });
            foreach (var template in samples)
            {
                var item = new MenuItem
                {
                    Header = template.Caption,
                    ToolTip = template.Description,
                };
                AutomationProperties.SetName(item, template.Caption);
                item.Click += (_, _) => Model?.LoadSample(template);
                TemplatesMenu.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Keeps the open editor in agreement with whatever the view-model's current extension holds. The
    /// _syncingScript guard stops this and HandleEditorTextChanged from feeding back into each other.
    /// </summary>
    private void HandleModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IExtensionComposerViewModel.Script))
        {
            SyncEditorFromModel();
        }
    }

    private void SyncEditorFromModel()
    {
        // Bailing out while _syncingScript is set stops a model change raised by
        // HandleEditorTextChanged from writing the same text back into the editor.
        if (_syncingScript || Model is not { } model) return;
        // Skipping equal text avoids resetting the editor, which would otherwise lose the caret
        // and undo history on every echo.
        if (ScriptEditor.Text == model.Script) return;
        _syncingScript = true;
        ScriptEditor.Text = model.Script;
        _syncingScript = false;
    }

    private void HandleEditorTextChanged(object? sender, EventArgs e)
    {
        // An editor change caused by SyncEditorFromModel is not forwarded back to the model.
        if (_syncingScript) return;
        if (Model is { } model)
        {
            _syncingScript = true;
            model.Script = ScriptEditor.Text;
            _syncingScript = false;
        }
        // An already open list is rebuilt for the new prefix, and ShowCompletion closes it once
        // nothing matches.
        if (CompletionPopup.IsOpen) ShowCompletion();
    }

    private void HandleEditorKeyDown(object sender, KeyEventArgs e)
    {
        // With the drop-down open, the arrows move the selection and Enter inserts it instead of reaching the editor.
        if (CompletionPopup.IsOpen)
        {
            switch (e.Key)
            {
                case Key.Down: MoveSelection(1); e.Handled = true; return;
                case Key.Up: MoveSelection(-1); e.Handled = true; return;
                case Key.Enter or Key.Tab: InsertSelectedCompletion(); e.Handled = true; return;
                case Key.Escape: CloseCompletion(); e.Handled = true; return;
                // These keys are not marked handled, so the editor still moves the caret after the
                // list closes.
                case Key.Left or Key.Right or Key.Home or Key.End:
                    CloseCompletion(); return; // the caret moved elsewhere, so the list no longer fits
            }
        }
        // Ctrl+Space summons the list on demand, the conventional binding for it.
        if (e.Key == Key.Space && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            ShowCompletion();
            e.Handled = true;
        }
    }

    private void HandleTextEntering(object sender, TextCompositionEventArgs e)
    {
        // Committing a non-word character with the list open accepts the pick, so typing "." both accepts a method name and starts its arguments.
        bool commits = CompletionPopup.IsOpen && e.Text.Length > 0
            && !char.IsLetterOrDigit(e.Text[0]) && e.Text[0] is not ('$' or '_');
        // The pick is inserted before the character itself reaches the document, so the character
        // lands after the completed word.
        if (commits) InsertSelectedCompletion();
    }

    private void HandleTextEntered(object sender, TextCompositionEventArgs e)
    {
        if (e.Text == ".") ShowCompletion();
    }

    private void HandleCompletionListClick(object sender, MouseButtonEventArgs e)
    {
        InsertSelectedCompletion();
        ScriptEditor.TextArea.Focus();
    }

    private void ShowCompletion()
    {
        if (Model is not { } model) return;
        var caret = ScriptEditor.CaretOffset;
        // Only the text up to the caret is passed, so whatever follows the caret plays no part in
        // what is offered.
        var completions = model.GetCompletions(ScriptEditor.Text[..caret]);
        if (completions.Items.Count == 0) { CloseCompletion(); return; }
        _activeCompletions = completions;
        CompletionList.ItemsSource = completions.Items.Select(i => new CompletionChoice(i)).ToList();
        CompletionList.SelectedIndex = 0;
        CompletionList.ScrollIntoView(CompletionList.SelectedItem);
        PositionPopupAtCaret();
        CompletionPopup.IsOpen = true;
    }

    private void PositionPopupAtCaret()
    {
        // The caret's visual sits in TextView coordinates, which include the scroll offset, so take that away before
        // putting the popup over the editor itself.
        var textView = ScriptEditor.TextArea.TextView;
        // LineBottom puts the popup just under the caret's line rather than over the text being
        // typed.
        var caret = textView.GetVisualPosition(ScriptEditor.TextArea.Caret.Position, VisualYPosition.LineBottom) - textView.ScrollOffset;
        var inEditor = textView.TranslatePoint(new Point(caret.X, caret.Y), ScriptEditor);
        CompletionPopup.HorizontalOffset = inEditor.X;
        CompletionPopup.VerticalOffset = inEditor.Y;
    }

    private void MoveSelection(int delta)
    {
        int count = CompletionList.Items.Count;
        if (count == 0) return;
        // Adding count before the modulo keeps the index non-negative, so Up from 0 in a 5-item
        // list gives (0 - 1 + 5) % 5 = 4, wrapping to the last entry.
        CompletionList.SelectedIndex = (CompletionList.SelectedIndex + delta + count) % count;
        CompletionList.ScrollIntoView(CompletionList.SelectedItem);
    }

    private void InsertSelectedCompletion()
    {
        // With no active list or no selected row there is nothing to insert, and the popup is only
        // closed.
        if (_activeCompletions is not { } completions || CompletionList.SelectedItem is not CompletionChoice choice)
        {
            CloseCompletion();
            return;
        }
        // The list is closed before the replace, because the replace raises TextChanged, which
        // would otherwise rebuild the list while it is still open.
        CloseCompletion();
        // Replaces what was typed as a prefix rather than appending after it, as in any other editor's completion.
        var caret = ScriptEditor.CaretOffset;
        // With caret 10 and Partial "Co", the two characters at offsets 8 and 9 are swapped for
        // the chosen text.
        ScriptEditor.Document.Replace(caret - completions.Partial.Length, completions.Partial.Length, choice.Item.Text);
    }

    private void CloseCompletion()
    {
        CompletionPopup.IsOpen = false;
        _activeCompletions = null;
    }
}

/// <summary>One completion row. Functions are shown with trailing parentheses, which is what makes them recognisable as functions.</summary>
public sealed record CompletionChoice(PluginCompletionItem Item)
{
    public string Display => Item.Kind == PluginCompletionKind.Function ? Item.Text + "()" : Item.Text;
    public string? Tooltip => Item.Description;
}
