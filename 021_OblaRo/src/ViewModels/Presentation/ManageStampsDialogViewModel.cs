/*
 * Edits a draft copy of the stamp settings in a dialog, lets the user add, duplicate, rename,
 * reorder, remove and reset stamps, and copies the draft list into the live settings only when Yes
 * is accepted. Selecting a stamp runs Reflect, which fills the editor fields. Editing those fields
 * calls Rename or Regenerate, which build an updated record and swap it in through Replace. Two
 * flags keep the loops apart: _reflecting stops setters from writing back while fields are being
 * filled, and _replacing stops the list-change handler and the SelectedStamp setter from reacting
 * to list edits this class makes itself. Ids in _invalid mark stamps whose source gave no shape,
 * and they block saving.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Presentation.Stamps;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Presentation;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IManageStampsDialogViewModel))]
public class ManageStampsDialogViewModel : DialogViewModelBase, IManageStampsDialogViewModel
{
  /// <summary>
  /// ImportSvgFile looks for this exact name to decide whether a stamp is still unnamed and should
  /// take the file's name.
  /// </summary>
  private const string NewSvgStampName = "New SVG Symbol";
  /// <summary>
  /// Used as both the text and the name, so a new text stamp starts auto-named and Regenerate keeps
  /// renaming it as its text changes.
  /// </summary>
  private const string NewTextStampText = "New";

  private static readonly IFileFilter SvgFilter = new FileFilter("SVG files", ".svg");
  private readonly IStampImporter _importer;
  private readonly StampAnnotationSettings _live;
  /// <summary>
  /// Keyed by Id rather than by record, so the flag survives Replace, which swaps in a copy made
  /// with a with-expression.
  /// </summary>
  private readonly HashSet<string> _invalid = new();
  private StampDefinition? _selected;
  /// <summary>
  /// On save this becomes the live StampId, if the stamp is still in the list; ResetToDefaultStamps
  /// clears it.
  /// </summary>
  private StampDefinition? _lastAdded;
  private ManageStampsStart _startWith;
  /// <summary>
  /// Set only by StartWith ImportSvgFile and consumed once in OnViewAppeared.
  /// </summary>
  private bool _importOnAppear;
  private bool _reflecting;
  private bool _replacing;

  public ManageStampsDialogViewModel(IStampImporter importer, IViewModelContext viewModelContext) : base(viewModelContext)
  {
    _importer = importer;
    DisplayName = "Manage Symbols";
    YesOkCaption = "Save Changes";

    // The live settings are written only in OnYesResult; every edit until then goes to Draft.
    _live = AppSettings.Presentation.ToolSettings.StampSettings;
    Draft = new StampAnnotationSettings();
    // The stamps are not deep-copied: the draft gets its own list of the same stamps, and live
    // settings are unchanged until save.
    _live.CopyTo(Draft, deepCopy: false);
    // Detached again in both OnYesResult and OnCancelResult.
    Draft.Stamps.CollectionChanged += HandleStampsChanged;

    // The option value is the persisted name, which Reflect matches against a text request's
    // FontFamily.
    Fonts.SetItems(FontFamily.Selectable.Select(f => new Option<string>(f.DisplayName, f.PersistedName)).ToArray().AsReadOnlyArray());
    Borders.SetItems([new Option<TextStampBorder>("None", TextStampBorder.None), new Option<TextStampBorder>("Rectangle", TextStampBorder.Rectangle), new Option<TextStampBorder>("Rounded rectangle", TextStampBorder.RoundedRectangle), new Option<TextStampBorder>("Ellipse", TextStampBorder.Ellipse)]);

    // Goes through the setter so Reflect fills the editor for the initial stamp; a null selection
    // changes nothing and leaves the field defaults.
    SelectedStamp = Draft.SelectedStamp;
  }

  public StampAnnotationSettings Draft { get; }

  public ObservableList<StampDefinition> Stamps => Draft.Stamps;

  /// <summary>
  /// Assigning acts at once: AddSvgStamp and AddTextStamp insert a stamp immediately. ImportSvgFile
  /// adds an empty SVG stamp now and opens the file dialog once the view appears. Other values are
  /// only stored.
  /// </summary>
  public ManageStampsStart StartWith
  {
    get => _startWith;
    set
    {
      _startWith = value;
      switch (value)
      {
        case ManageStampsStart.AddSvgStamp:
          AddSvgStamp();
          break;
        case ManageStampsStart.ImportSvgFile:
          AddSvgStamp();
          _importOnAppear = true;
          break;
        case ManageStampsStart.AddTextStamp:
          AddTextStamp();
          break;
      }
    }
  }

  protected override void OnViewAppeared()
  {
    base.OnViewAppeared();
    if (_importOnAppear)
    {
      _importOnAppear = false;
      // Not awaited; a fault is handed to HandleFaulted and logged under Presentation.
      OblaRo.Extensions.TaskExtensions.HandleFaulted(ImportSvgFile(), LogAspect.Presentation);
    }
  }

  #region selection

  public bool IsEmpty => Stamps.Count == 0;
  public bool HasSelection => _selected is not null;
  public bool CanRename => _selected is not null;
  public bool CanMoveSelectedUp => _selected is not null && IndexOf(_selected) > 0;
  /// <summary>
  /// The index &gt;= 0 test matters: a selection missing from the list gives -1, which would
  /// otherwise pass the upper-bound check.
  /// </summary>
  public bool CanMoveSelectedDown => _selected is not null && IndexOf(_selected) is var index && index >= 0 && index < Stamps.Count - 1;

  /// <summary>
  /// Matches by Id, so a record that Replace swapped in still finds its list entry; returns -1 when
  /// absent.
  /// </summary>
  private int IndexOf(StampDefinition stamp)
  {
    var stamps = Stamps.ReadOnly;
    for (var i = 0; i < stamps.Count; i++)
    {
      if (stamps[i].Id == stamp.Id)
        return i;
    }
    return -1;
  }

  public StampDefinition? SelectedStamp
  {
    get => _selected;
    set
    {
      // Assignments arriving while this class edits the list are dropped; those paths set
      // _selected themselves afterwards.
      if (_replacing)
        return;
      if (!Notifier.SetProperty(ref _selected, value))
        return;

      Reflect();
      RaiseSelectionState();
    }
  }

  private void RaiseSelectionState()
  {
    OnPropertyChanged(nameof(HasSelection));
    OnPropertyChanged(nameof(CanRename));
    OnPropertyChanged(nameof(CanMoveSelectedUp));
    OnPropertyChanged(nameof(CanMoveSelectedDown));
    OnPropertyChanged(nameof(IsSvgSelected));
    OnPropertyChanged(nameof(IsTextSelected));
  }

  /// <summary>
  /// Reflects the selected stamp into the editor fields. Runs under <c>_reflecting</c> so the setters
  /// don't regenerate the stamp we are reading from.
  /// </summary>
  private void Reflect()
  {
    _reflecting = true;
    try
    {
      SelectedName = _selected?.Name ?? string.Empty;
      SvgText = _selected?.SvgText ?? string.Empty;

      // Only text stamps load the text fields; for an SVG stamp they keep their previous values.
      if (_selected?.Source is StampSource.Text { Request: var request })
      {
        StampText = request.Text;
        IsBold = request.IsBold;
        IsItalic = request.IsItalic;
        // Falls back to the first font when the stored font is not selectable; it is null only if
        // Fonts is empty.
        SelectedFont = Fonts.ReadOnly.FirstOrDefault(f => f?.Value == request.FontFamily) ?? Fonts.ReadOnly.FirstOrDefault();
        SelectedBorder = Borders.ReadOnly.FirstOrDefault(b => b?.Value == request.Border);
      }

      // Only the generic message can be shown here, because the importer's specific error is not
      // kept per stamp.
      EditorError = _selected is not null && _invalid.Contains(_selected.Id) ? EditorErrorFor(_selected) : null;
    }
    finally
    {
      _reflecting = false;
    }
  }

  private static string EditorErrorFor(StampDefinition stamp) => stamp.Source is StampSource.Text
      ? "The text does not produce a shape."
      : "Enter SVG markup or path data, or import a file.";

  /// <summary>
  /// Follows every change to the draft list.
  /// </summary>
  private void HandleStampsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
  {
    // IsEmpty is raised even during guarded edits, since the count may have changed.
    OnPropertyChanged(nameof(IsEmpty));
    if (_replacing)
      return;

    // If the selected stamp left the list, the last stamp is selected. If nothing is selected and
    // stamps exist, the first is selected. Otherwise only the selection-dependent flags are
    // refreshed.
    if (_selected is not null && IndexOf(_selected) < 0)
      SelectedStamp = Stamps.ReadOnly.LastOrDefault();
    else if (_selected is null && Stamps.Count > 0)
      SelectedStamp = Stamps.ReadOnly[0];
    else
      RaiseSelectionState();
  }

  /// <summary>
  /// Swaps the selected stamp for a replacement, guarded so the selection survives.
  /// </summary>
  private void Replace(StampDefinition replacement)
  {
    // The guard keeps HandleStampsChanged from reselecting. _selected is then set directly, not
    // through the setter, so Reflect does not overwrite the fields the user is typing in.
    _replacing = true;
    try
    {
      Draft.ReplaceStamp(replacement);
    }
    finally
    {
      _replacing = false;
    }

    _selected = replacement;
    OnPropertyChanged(nameof(SelectedStamp));
    RaiseSelectionState();
  }

  /// <summary>
  /// The current selection is passed as the anchor. The setter then selects the new stamp and
  /// reflects it into the editor.
  /// </summary>
  private void InsertAndSelect(StampDefinition stamp)
  {
    _replacing = true;
    try
    {
      Draft.InsertStampAfter(stamp, _selected);
    }
    finally
    {
      _replacing = false;
    }

    OnPropertyChanged(nameof(IsEmpty));
    _lastAdded = stamp;
    SelectedStamp = stamp;
  }

  #endregion

  #region name

  private string _selectedName = string.Empty;

  public string SelectedName
  {
    get => _selectedName;
    set
    {
      // Null is stored as empty text.
      if (!Notifier.SetProperty(ref _selectedName, value ?? string.Empty))
        return;
      if (!_reflecting)
        Rename(_selectedName.Trim());
    }
  }

  private void Rename(string name)
  {
    if (_selected is null || name.Length == 0 || name == _selected.Name)
      return;
    // Any edit makes the stamp a custom one; Regenerate does the same.
    Replace(_selected with { Name = name, IsBuiltIn = false });
  }

  #endregion

  #region svg

  public bool IsSvgSelected => _selected is not null && _selected.Source is not StampSource.Text;

  private string _svgText = string.Empty;

  public string SvgText
  {
    get => _svgText;
    set
    {
      if (!Notifier.SetProperty(ref _svgText, value ?? string.Empty))
        return;
      // Text stamps ignore the SVG box.
      if (!_reflecting && IsSvgSelected)
        Regenerate(new StampSource.Svg(_svgText));
    }
  }

  public async Task ImportSvgFile()
  {
    var picked = await NavigationService.ShowOpenFileDialog(SvgFilter, title: "Import Symbol");
    // A cancelled dialog or an empty selection leaves everything unchanged.
    if (!picked.Result || picked.Paths.Count == 0)
      return;

    string markup;
    try
    {
      markup = await File.ReadAllTextAsync(picked.Paths[0]);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      await NavigationService.ShowErrorDialog("The file could not be read: " + e.Message, "Import Symbol");
      return;
    }

    // With a text stamp or nothing selected, a fresh SVG stamp is added first so the markup lands
    // on an SVG stamp.
    if (!IsSvgSelected)
      AddSvgStamp();

    // Not under _reflecting, so the setter runs Regenerate, unless the markup equals the current
    // text.
    SvgText = markup;

    // Only a stamp still carrying the default name is renamed: importing "logo.svg" names it
    // "logo", through Rename.
    if (_selected is not null && _selected.Name == NewSvgStampName)
      SelectedName = Path.GetFileNameWithoutExtension(picked.Paths[0]);
  }

  #endregion

  #region text

  public bool IsTextSelected => _selected?.Source is StampSource.Text;

  private string _stampText = string.Empty;

  public string StampText
  {
    get => _stampText;
    set
    {
      // These setters do not test _reflecting; TextEdited does, so Reflect can set them without
      // regenerating.
      if (Notifier.SetProperty(ref _stampText, value ?? string.Empty))
        TextEdited();
    }
  }

  /// <summary>
  /// Starts true to match the bold default of AddTextStamp.
  /// </summary>
  private bool _isBold = true;

  public bool IsBold
  {
    get => _isBold;
    set
    {
      if (Notifier.SetProperty(ref _isBold, value))
        TextEdited();
    }
  }

  private bool _isItalic;

  public bool IsItalic
  {
    get => _isItalic;
    set
    {
      if (Notifier.SetProperty(ref _isItalic, value))
        TextEdited();
    }
  }

  private Option<string>? _selectedFont;

  public Option<string>? SelectedFont
  {
    get => _selectedFont;
    set
    {
      if (Notifier.SetProperty(ref _selectedFont, value))
        TextEdited();
    }
  }

  public Options<string> Fonts { get; } = new();

  private Option<TextStampBorder>? _selectedBorder;

  public Option<TextStampBorder>? SelectedBorder
  {
    get => _selectedBorder;
    set
    {
      if (Notifier.SetProperty(ref _selectedBorder, value))
        TextEdited();
    }
  }

  public Options<TextStampBorder> Borders { get; } = new();

  /// <summary>
  /// No selected font gives a null family; no selected border gives None.
  /// </summary>
  private TextStampRequest BuildRequest() => new(
      _stampText,
      _selectedFont?.Value,
      _isBold,
      _isItalic,
      _selectedBorder?.Value ?? TextStampBorder.None
  );

  private void TextEdited()
  {
    if (!_reflecting && IsTextSelected)
      Regenerate(new StampSource.Text(BuildRequest()));
  }

  #endregion

  #region validation and saving

  private string? _editorError;

  /// <summary>Message under the editor for the selected stamp, or <c>null</c> when it is fine.</summary>
  public string? EditorError
  {
    get => _editorError;
    private set
    {
      if (!Notifier.SetProperty(ref _editorError, value))
        return;
      OnPropertyChanged(nameof(HasEditorError));
    }
  }

  public bool HasEditorError => _editorError is not null;

  private void Regenerate(StampSource source)
  {
    if (_selected is null)
      return;

    // The limit counts characters: 262144 / 1024 = 256, so the message says "over 256 KB".
    var result = source switch
    {
        StampSource.Svg svg => svg.Markup.Length > 262144
            ? StampImportResult.Failed($"The SVG text is too large (over {262144 / 1024} KB).")
            : _importer.Import(svg.Markup),
        StampSource.Text txt => _importer.FromText(txt.Request),
        _ => StampImportResult.Failed("Unknown source.")
    };

    if (result.Succeeded)
    {
      _invalid.Remove(_selected.Id);
      // A custom stamp typed from text is named after its text, so changing the text renames it too.
      // A stamp whose name was edited by hand keeps that name.
      var autoNamed = _selected.Source is StampSource.Text prev && _selected.Name == prev.Request.Text.Trim();
      // Blank text keeps the old name, so a stamp is never named empty.
      var name = source is StampSource.Text curr && autoNamed && curr.Request.Text.Trim().Length > 0
          ? curr.Request.Text.Trim()
          : _selected.Name;
      Replace(_selected with { Path = result.Path!, Source = source, Name = name, IsBuiltIn = false });

      // Pushes the new name into the name box under _reflecting, so the setter does not call
      // Rename a second time.
      if (source is StampSource.Text && name != _selectedName)
      {
        _reflecting = true;
        try
        {
          SelectedName = name;
        }
        finally
        {
          _reflecting = false;
        }
      }

      EditorError = null;
    }
    else
    {
      // Keep the last good shape on the stamp so the preview is not left empty.
      _invalid.Add(_selected.Id);
      // Path is left unchanged, but Source takes the failed input, so reselecting the stamp shows
      // what was typed.
      Replace(_selected with { Source = source, IsBuiltIn = false });
      // _selected is already the replacement here, so the fallback message matches the new source.
      EditorError = result.Error ?? EditorErrorFor(_selected);
    }
  }

  #endregion

  public void AddSvgStamp()
  {
    // Starts with an empty path and is flagged invalid, so saving is blocked until markup is
    // given.
    var stamp = StampDefinition.Custom(NewSvgStampName, StampDefinition.EmptyPath, null, new StampSource.Svg(string.Empty));
    _invalid.Add(stamp.Id);
    InsertAndSelect(stamp);
  }

  public void AddTextStamp()
  {
    var request = new TextStampRequest(NewTextStampText, FontFamily.SourceSans.PersistedName, IsBold: true, IsItalic: false, Border: TextStampBorder.RoundedRectangle);
    var result = _importer.FromText(request);
    // A failed render leaves EmptyPath and flags the stamp.
    var stamp = StampDefinition.Custom(NewTextStampText, result.Path ?? StampDefinition.EmptyPath, null, new StampSource.Text(request));
    if (!result.Succeeded)
      _invalid.Add(stamp.Id);
    InsertAndSelect(stamp);
  }

  public void DuplicateSelected()
  {
    if (_selected is null)
      return;
    var copy = _selected.Duplicate();
    // The copy inherits the invalid flag, so a broken stamp cannot be duplicated into a
    // valid-looking one.
    if (_invalid.Contains(_selected.Id))
      _invalid.Add(copy.Id);
    InsertAndSelect(copy);
  }

  public async Task Remove()
  {
    var stamp = _selected;
    if (stamp is null)
      return;

    var message = stamp.IsBuiltIn
        ? $"Remove the built-in symbol \"{stamp.Name}\"?\n\nReset Symbols to Default brings it back. Annotations already placed with it are not affected."
        : $"Remove the symbol \"{stamp.Name}\"?\n\nAnnotations already placed with it are not affected.";
    var config = MessageBox.QuestionWithCancel(message, "Remove Symbol", "Remove", "Cancel", MessageBoxButtonOrder.NegativePrimary);
    if (await NavigationService.ShowMessageDialog(config) != DialogResult.Yes)
      return;

    // The index is taken before removal so the neighbour can be picked: removing index 2 of 3
    // leaves 2 stamps, and Math.Min(2, 1) selects index 1.
    var index = IndexOf(stamp);
    _invalid.Remove(stamp.Id);

    _replacing = true;
    try
    {
      Draft.RemoveStamp(stamp.Id);
    }
    finally
    {
      _replacing = false;
    }

    OnPropertyChanged(nameof(IsEmpty));
    // Cleared directly because the removed record is gone; the setter then reflects the neighbour,
    // or nothing if the list is empty.
    _selected = null;
    var stamps = Stamps.ReadOnly;
    SelectedStamp = stamps.Count == 0 ? null : stamps[Math.Min(index, stamps.Count - 1)];
  }

  public void MoveSelectedUp() => Move(-1);
  public void MoveSelectedDown() => Move(1);

  private void Move(int delta)
  {
    if (_selected is null)
      return;

    // Leave the selection on the object itself: it has not changed, only its place in the list.
    _replacing = true;
    try
    {
      Draft.MoveStamp(_selected.Id, delta);
    }
    finally
    {
      _replacing = false;
    }

    // Position changed, so both CanMove flags must be re-read.
    OnPropertyChanged(nameof(SelectedStamp));
    RaiseSelectionState();
  }

  public async Task ResetToDefaultStamps()
  {
    var config = MessageBox.QuestionWithCancel(
        "Reset the symbol list to the seven built-in symbols?\n\nYour own symbols will be removed from the list. This won't affect any existing annotations.",
        "Reset Symbols", "Reset", "Cancel", MessageBoxButtonOrder.NegativePrimary
    );
    if (await NavigationService.ShowMessageDialog(config) != DialogResult.Yes)
      return;

    // Every added stamp disappears with the reset, so all flags and the last-added stamp are
    // dropped.
    _invalid.Clear();
    _lastAdded = null;
    _replacing = true;
    try
    {
      Draft.ResetStampsToDefaults();
    }
    finally
    {
      _replacing = false;
    }

    OnPropertyChanged(nameof(IsEmpty));
    _selected = null;
    SelectedStamp = Stamps.ReadOnly.FirstOrDefault();
  }

  protected override Task<bool> ValidateYesResult()
  {
    // Also checks HasShape, which catches an empty path that was never flagged.
    var bad = Stamps.ReadOnly.FirstOrDefault(s => _invalid.Contains(s.Id) || !s.HasShape);
    if (bad is null)
      return Task.FromResult(true);

    // Saving would leave a stamp with no shape in the list, which can never be placed on a slide.
    SelectedStamp = bad;
    EditorError = $"\"{bad.Name}\" has no valid shape. Fix it or remove it before saving.";
    return Task.FromResult(false);
  }

  protected override async Task OnYesResult()
  {
    // Detached first, so later changes to the draft no longer reach this instance.
    Draft.Stamps.CollectionChanged -= HandleStampsChanged;

    // The live list takes the draft's stamps in draft order.
    _live.Stamps.SetItems(Draft.Stamps.ReadOnly);
    // Applied only if the last added stamp survived until save.
    if (_lastAdded is not null && _live.FindStamp(_lastAdded.Id) is not null)
      _live.StampId = _lastAdded.Id;

    // Persisted only after the live list and StampId are updated.
    await AppSettings.Save();
  }

  protected override Task OnCancelResult()
  {
    Draft.Stamps.CollectionChanged -= HandleStampsChanged;
    return Task.CompletedTask;
  }
}
