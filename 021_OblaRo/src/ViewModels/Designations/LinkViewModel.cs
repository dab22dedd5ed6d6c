using System.ComponentModel;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Provides presentation logic for a media link attached to a designation.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(ILinkViewModel))]
public class LinkViewModel : ItemViewModel<Link>, ILinkViewModel
{
  private readonly Func<IPageLinePromptDialogViewModel> _pageLinePromptFactory;
  private string? _mediaId;
  private bool _isEditing;
  private bool _isTuning;

  /// <summary>
  /// Initializes a new instance of the <see cref="LinkViewModel"/> class.
  /// </summary>
  /// <param name="viewModelContext">
  /// The model view context for this view model.
  /// </param>
  /// <param name="pageLinePromptFactory">
  /// Creates a fresh page/line prompt dialog used when the author selects the
  /// edit page/line command.
  /// </param>
  public LinkViewModel(
    IViewModelContext viewModelContext,
    Func<IPageLinePromptDialogViewModel> pageLinePromptFactory)
    : base(viewModelContext)
  {
    _pageLinePromptFactory = pageLinePromptFactory;
  }

  /// <summary>
  /// Occurs when the media ID changes.
  /// </summary>
  public event EventHandler<ChangeEventArgs<string>>? MediaIdChanged;

  /// <summary>
  /// Gets or sets a value that indicates whether this item has any linked media.
  /// Setting the value to <see langword="false"/> will clear the media currently
  /// linked.
  /// </summary>
  public bool IsLinked
  {
    // A phantom item counts as linked even without an attachment.
    get => Item.IsPhantom || Item.Attachment != null;
    set
    {
      // Setting true changes nothing but still raises the notification.
      if (!value)
        MediaId = null;
      Notifier.OnPropertyChanged();
    }
  }

  /// <summary>
  /// Gets the media ID that is linked, or <see langword="null"/> if there is no
  /// linked media.
  /// </summary>
  public string? MediaId
  {
    get => _mediaId;
    set
    {
      // With a subscriber attached, re-entering the current ID still re-validates it and raises
      // MediaIdChanged. SetProperty below would return false for an equal value and skip both.
      if (MediaIdChanged is not null && value == _mediaId)
      {
        OnMediaIdChanged(value, _mediaId).HandleFaulted();
        return;
      }

      if (!Notifier.SetProperty(ref _mediaId, value, out var previousValue))
        return;

      OnMediaIdChanged(value, previousValue).HandleFaulted();
    }
  }

  /// <summary>
  /// The line number from the transcript's page and line (e.g., "138:20") where
  /// the media should be linked.
  /// </summary>
  public string PageLineText => Item?.PageLine is { IsEmpty: false } pageLine
    ? pageLine.PageLineText
    : string.Empty;

  /// <summary>
  /// Gets the start time offset from the associated media where playback is to
  /// start.
  /// </summary>
  public TimeSpan StartTime => Item?.StartTime ?? TimeSpan.Zero;

  /// <summary>
  /// Gets a value that indicates whether the link hasn't been "tuned" (i.e., not
  /// checked to see if the ASR timings on a 3PA video match the live timings).
  /// </summary>
  public bool IsUntuned => !Item?.Attributes?.IsTuned ?? true;

  /// <summary>
  /// Gets or sets a <see cref="ILinkTuningHost"/> object which hosts this view
  /// model.
  /// </summary>
  public ILinkTuningHost? TuningHost { get; set; }

  /// <summary>
  /// Gets or sets a value that indicates whether the 3PA link is being tuned.
  /// </summary>
  public bool IsTuning
  {
    get => _isTuning;
    set
    {
      if (value == _isTuning)
        return;

      // The setter never stores the value. _isTuning changes only through SetIsTuning, which the
      // host is expected to call. Without a TuningHost, setting this does nothing.
      if (TuningHost is { } host)
        (value ? host.TuneLink(this) : host.ResetLinkTuning(this)).HandleFaulted();
    }
  }

  /// <summary>
  /// Sets the <see cref="IsTuning"/> property without triggering the change
  /// handler.
  /// </summary>
  /// <param name="isTuning">A flag the <see cref="IsTuning"/> property should
  /// be set to.</param>
  public void SetIsTuning(bool isTuning)
  {
    _isTuning = isTuning;
    Notifier.OnPropertyChanged(nameof(IsTuning));
  }

  /// <summary>
  /// Gets or sets the page of the transcript where the linked media is shown.
  /// </summary>
  public int Page
  {
    get => Item.Page;
    set
    {
      if (Item.Page == value)
        return;

      // Goes through the same range checks as EditPageLine. A rejected page leaves Item.Page
      // unchanged.
      var pageLineValue = new PageLine(value, Item.Line);
      OnPageLineChanged(pageLineValue).HandleFaulted();
      Notifier.OnPropertyChanged();
    }
  }

  /// <summary>
  /// Gets or sets the line of the transcript where the linked media is shown.
  /// </summary>
  public int Line
  {
    get => Item.Line;
    set
    {
      if (Item.Line == value)
        return;

      // Goes through the same range checks as EditPageLine. A rejected line leaves Item.Line
      // unchanged.
      var pageLineValue = new PageLine(Item.Page, value);
      OnPageLineChanged(pageLineValue).HandleFaulted();
      Notifier.OnPropertyChanged();
    }
  }

  /// <summary>
  /// Gets or sets a value that indicates whether text is hidden while the
  /// associated media is playing.
  /// </summary>
  public bool HideText
  {
    get => Item.Attributes?.HideText == true;
    set
    {
      if (Item.Attributes?.HideText == value)
        return;

      Item.GetAttributes().HideText = value;
      if (!IsEditing)
        SaveChanges().HandleFaulted();
      Notifier.OnPropertyChanged();
    }
  }

  /// <summary>
  /// Gets or sets a value that indicates whether the video track displays the
  /// associated media. When <see langword="true"/>, the video track will show a
  /// black screen whenever the media is playing.
  /// </summary>
  public bool HideVideo
  {
    get => Item.Attributes?.HideVideo == true;
    set
    {
      if (Item.Attributes?.HideVideo == value)
        return;

      Item.GetAttributes().HideVideo = value;
      if (!IsEditing)
        SaveChanges().HandleFaulted();
      Notifier.OnPropertyChanged();
    }
  }

  /// <summary>
  /// Gets or sets a value that indicates whether the video track displays
  /// live video at the same time as the associated media.
  /// </summary>
  public bool IsSplitScreen
  {
    get => Item.Attributes?.IsSplitScreen == true;
    set
    {
      // With no attributes the getter already reads false, so a false value writes nothing and
      // saves nothing.
      if (Item.Attributes?.IsSplitScreen == value ||
          (Item.Attributes is null && !value))
      {
        return;
      }

      Item.GetAttributes().IsSplitScreen = value;

      // When the link has media, remember the split-screen choice as the
      // default for the next link.
      if (IsLinked)
        OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen = value;

      if (!IsEditing)
        SaveChanges().HandleFaulted();
      Notifier.OnPropertyChanged();
    }
  }

  /// <summary>
  /// Gets or sets a value that indicates whether the view model is actively
  /// editing its association.
  /// </summary>
  public bool IsEditing
  {
    get => _isEditing;
    set
    {
      if (_isEditing == value)
        return;

      _isEditing = value;
      // Leaving edit mode without media raises a cancellable MediaIdChanged with null IDs.
      // Cancelling it skips only the change notification below.
      if (!value && string.IsNullOrEmpty(_mediaId))
      {
        var args = new ChangeEventArgs<string>(null, null, true);
        MediaIdChanged?.Invoke(this, args);
        if (args.IsCancelled)
          return;
      }

      Notifier.OnPropertyChanged();
    }
  }

  /// <summary>
  /// Puts the object into edit mode.
  /// </summary>
  public void BeginEdit()
  {
  }

  /// <summary>
  /// Rejects any pending changes.
  /// </summary>
  public void CancelEdit()
  {
  }

  /// <summary>
  /// Accepts any pending changes.
  /// </summary>
  public void CommitEdit()
  {
    // Leaving edit mode first may raise MediaIdChanged for an empty ID. The save then runs
    // regardless of that event's outcome.
    IsEditing = false;
    SaveChanges().HandleFaulted();
  }

  /// <summary>
  /// Deletes the link represented by this instance.
  /// </summary>
  public Task DeleteLink()
  {
    if (Item is not Link link)
      return Task.CompletedTask;

    // When hosted for tuning, the host owns deletion.
    if (TuningHost is { } tuningHost)
      return tuningHost.DeleteLink(this);

    // Deletes without a confirmation prompt and without advancing the selection.
    return Commands.DeleteRecords.Execute(CreateGridDeleteParameter(link));
  }

  #region Helpers

  /// <summary>
  /// Builds the delete parameter for a manual grid link delete: suppress the
  /// confirmation prompt (the explicit grid delete action is the author's
  /// confirmation) and suppress selection advance.
  /// </summary>
  internal static DeleteRecordsCommandParameter CreateGridDeleteParameter(
    Link link) => new()
    {
      Records = link.AsReadOnlyArrayOfWhereNotNull(),
      SuppressConfirmationPrompt = true,
      SuppressSelectionAdvance = true
    };

  protected override void BindItem(Link item)
  {
    base.BindItem(item);

    // Any change to the item or its associations refreshes every bound property through
    // OnItemChanged.
    item.Changed += Item_Changed;
    item.AssociatedChanged += Item_AssociatedChanged;
  }

  protected override void OnItemChanged()
  {
    base.OnItemChanged();

    if (Item is not Link link)
      return;

    // An item without an attachment gets an empty string here, not null. Checks on _mediaId must
    // treat both as "no media".
    _mediaId = link.Attachment?.Barcode ?? string.Empty;
    Notifier.OnPropertyChanged(nameof(MediaId));
    Notifier.OnPropertyChanged(nameof(IsLinked));
    Notifier.OnPropertyChanged(nameof(Page));
    Notifier.OnPropertyChanged(nameof(Line));
    Notifier.OnPropertyChanged(nameof(PageLineText));
    Notifier.OnPropertyChanged(nameof(StartTime));
    Notifier.OnPropertyChanged(nameof(IsUntuned));
    Notifier.OnPropertyChanged(nameof(HideText));
    Notifier.OnPropertyChanged(nameof(HideVideo));
    Notifier.OnPropertyChanged(nameof(IsSplitScreen));
  }

  private async Task OnMediaIdChanged(string? value, string? previousValue)
  {
    var mediaId = default(MediaId);

    // Phantom items skip parsing and keep the default MediaId. For any other item, an unparseable
    // value, including null or empty, clears the link.
    if (Item is not { IsPhantom: true } &&
        !OblaRo.Models.MediaId.TryParse(value, out mediaId))
    {
      await ClearLink();
      return;
    }

    try
    {
      var isMediaInvalid = false;

      // The lookup runs only when the ID differs from the current attachment and the case can be
      // held. Otherwise the attachment is left as it is.
      if (!BarcodeComparer.Default.Equals(mediaId.ToString(),
            Item.Attachment?.Barcode) &&
          ViewModelContext.Case.TryHold(out var caseContext))
      {
        using (caseContext)
        {
          var records = await caseContext.Repository.Read(
            repo => repo.FindByMediaId(mediaId.ToString(),
              new FindMediaOptions(RecordRange.First)));

          var match = records.FirstOrDefault();

          if (match is null)
          {
            await NavigationService.ShowWarningDialog(
              $"The ID '{mediaId}' is not a valid media source.",
              "Error",
              false);
            // Restore the previous ID so the MediaId notification in the finally block shows the
            // rejected entry reverted.
            _mediaId = previousValue;
            isMediaInvalid = true;
          }
          else
          {
            /* WORKAROUND: If the user enters the L1 when editing the link, we should
             *             really use the first L2 media in its place.
             */
            if (match is IL1Media l1Media && mediaId.Level == 1)
            {
              if (await l1Media.GetChildAt(0, caseContext.Repository) is
                    IMediaRecord child)
              {
                match = child;
                // Show the child's ID so the displayed ID matches the media actually attached.
                _mediaId = child.MediaId.ToString();
              }
            }

            Item.Attachment = match;
          }
        }
      }

      if (!isMediaInvalid)
        Item.GetAttributes().Unlink = false;

      if (MediaIdChanged is { } handler)
      {
        var args = new ChangeEventArgs<string>(
          mediaId.ToString(), previousValue, true);
        handler.Invoke(this, args);
        // Cancelling skips the save, but Item.Attachment assigned above stays in place.
        if (args.IsCancelled)
          return;
      }

      if (isMediaInvalid)
        return;

      if (!IsEditing)
        await SaveChanges();

      Notifier.OnPropertyChanged(nameof(IsLinked));
    }
    finally
    {
      Notifier.OnPropertyChanged(nameof(MediaId));
    }
  }

  /// <summary>
  /// Opens the page/line prompt dialog so the author can repoint this link to a
  /// page/line within the parent designation's page/line range, bounded by
  /// <see cref="DesignationPageLineBounds.ForLink"/>. Cancel is a no-op.
  /// </summary>
  public async Task EditPageLine()
  {
    if (Item is null || Item.Parent is not { } designation)
      return;

    var parentRange = designation.Limit?.PageLineRange ?? PageLineRange.Empty;
    if (Item is null || designation is null || parentRange.IsEmpty)
      return;

    // The range offered in the prompt is narrowed from the designation's own range.
    var effectiveRange = DesignationPageLineBounds.ForLink(parentRange);

    // A new dialog each time, so no values carry over from an earlier prompt.
    var prompt = _pageLinePromptFactory();
    prompt.DisplayName = "Edit Link Page/Line";
    prompt.Prompt = "Enter the page and line where the linked media is shown:";
    prompt.Minimum = effectiveRange.Begin;
    prompt.Maximum = effectiveRange.End;
    // Zero when no transcript is reachable.
    prompt.LinesPerPage = designation.Parent?.Parent?.Transcript?.LinesPerPage ?? 0;
    // An unset link starts at the first allowed page/line.
    prompt.PageLineValue = Item.PageLine.IsEmpty
      ? effectiveRange.Begin
      : Item.PageLine;

    var dialogResult = await prompt.ShowDialog();
    if (dialogResult != DialogResult.Yes)
      return;

    var chosenPageLine = prompt.PageLineValue;

    // No selection or unchanged input is a no-op — don't repopulate the link's
    // time or re-save.
    if (chosenPageLine.IsEmpty || chosenPageLine == Item.PageLine)
      return;

    await OnPageLineChanged(chosenPageLine);
  }

  private async Task OnPageLineChanged(PageLine? pageLineValue)
  {
    var pageLine = pageLineValue ?? PageLine.Empty;
    if (pageLine.IsEmpty)
    {
      await ClearLink();
      return;
    }

    try
    {
      var parentRange = Item.Parent.Limit?.PageLineRange ?? PageLineRange.Empty;
      var transcriptPageLinesCount = Item.Parent.Parent.Parent.Transcript?.LinesPerPage ?? 0;
      // Example: with 25 lines per page, 138:26 is rejected even if it lies inside the
      // designation's range.
      if (!pageLine.Line.IsBetween(1, transcriptPageLinesCount) ||
          !parentRange.Contains(pageLine))
      {
        await NavigationService.ShowWarningDialog(
          $"The page/line {pageLine} can't be used because it falls outside of the designation.",
          "Invalid Page/Line",
          false);
        return;
      }

      // PageLine must be set before ResetTime, which reads Page and Line from Item.
      Item.PageLine = pageLine;
      ResetTime();

      if (!IsEditing)
        SaveChanges().HandleFaulted();

      Notifier.OnPropertyChanged(nameof(IsLinked));
    }
    finally
    {
      // Raised even on rejection, so bindings reread the unchanged Item values.
      Notifier.OnPropertyChanged(nameof(Page));
      Notifier.OnPropertyChanged(nameof(Line));
      Notifier.OnPropertyChanged(nameof(PageLineText));
    }
  }

  private async Task ClearLink()
  {
    Item.GetAttributes().Unlink = true;
    Item.Attachment = null;
    // Attachment is cleared first, so IsLinked is false for non-phantom items. That keeps this
    // reset from overwriting the app's split-screen default. The setter may save once here and
    // again below.
    IsSplitScreen = false;

    if (!IsEditing)
      await SaveChanges();

    _mediaId = null;
    Notifier.OnPropertyChanged(nameof(MediaId));
    Notifier.OnPropertyChanged(nameof(IsLinked));
  }

  private void ResetTime()
  {
    if (Item.Parent is not { } designation)
      return;

    if (!ViewModelContext.Case.TryHold(out var caseContext))
      return;

    using var _ = caseContext;

    if (!designation.TryGetTranscriptLines(out var transcriptLines))
      return;

    var pageLine = new PageLine(Page, Line);
    var lineIndex = transcriptLines.FindLineIndex(pageLine);
    if (lineIndex < 0)
      return;

    var startTime = transcriptLines[lineIndex].VideoStartTime;
    var designationRange = Item.Parent?.TimeRange ?? TimeRange.Empty;
    var linkPadding = AppSettings.Designations.LinkPadding;
    // Clamp the start inside the padded designation. Example: a designation spanning 10s to 70s
    // with 2s padding keeps the start between 12s and 68s. This applies only when the duration
    // exceeds twice the padding.
    if (!designationRange.IsEmpty && designationRange.Duration > linkPadding * 2)
    {
      var startRange = new TimeRange(
        designationRange.Begin + linkPadding,
        designationRange.End - linkPadding);
      startTime = startTime.Constrain(startRange);
    }
    // A recalculated start time means any earlier tuning no longer applies.
    Item.GetAttributes().IsTuned = false;
    Item.StartTime = startTime;
  }

  private async Task SaveChanges()
  {
    // With no parent designation or no case held, nothing is saved and no error is raised.
    if (Item is not { } link || link.Parent is not { } designation)
      return;

    if (!ViewModelContext.Case.TryHold(out var caseContext))
      return;

    using var _ = caseContext;

    /* NOTE: We sort the links by start time every time the data is saved so
     *       that their order stays aligned with their times.
     */
    var sorted = MediaRecord.SortChildrenByStartTime(designation);

    var repo = await caseContext.Repository.OpenReadWrite();
    using (repo)
    {
      // Sibling order is updated before the link is saved, and both are committed together.
      if (sorted.Count > 0)
        await repo.Update(sorted);

      await repo.Save(link);
      await repo.CommitChanges();
    }
  }

  #endregion

  #region Event Handlers

  private void Item_AssociatedChanged(object? sender, EventArgs e) =>
    OnItemChanged();

  private void Item_Changed(object? sender, EventArgs e) =>
    OnItemChanged();

  #endregion
}
