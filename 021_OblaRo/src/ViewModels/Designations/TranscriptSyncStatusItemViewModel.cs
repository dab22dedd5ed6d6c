/*
 * Shows the transcript sync status of one deposition. It puts the current alignment score into a
 * band, rates the unsynched begin and end line counts against the forced aligner thresholds, and
 * compares the current score with the best score in the stored sync history. LoadHistory and
 * DeleteHistory read or clear that history in the transcript XML file while holding the case, then
 * call Refresh. Refresh recomputes the best score, duration, score change, caption and regression
 * flags, and raises notifications for the computed properties. Binding an item subscribes to its
 * attributes' SyncInfoChanged event so Refresh reruns on each change, and unbinding removes that
 * handler.
 */
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Designations;

public class TranscriptSyncStatusItemViewModel : ItemViewModel<Deposition>
{
    public TranscriptSyncStatusItemViewModel(Deposition item, ForcedAlignerSettings settings, IViewModelContext viewModelContext) : base(item, item.Id, viewModelContext) 
        => Settings = settings;

    public ForcedAlignerSettings Settings { get; }
    public TimeSpan Duration
    {
        get => _duration;
        private set => Notifier.SetProperty(ref _duration, value);
    }

    public bool HasSyncInfo => Item?.Attributes?.SyncInfo != null;
    /// <summary>
    /// BestScore is set only by Refresh, and only when the history is non-empty and the item has
    /// current sync info, so this is false otherwise.
    /// </summary>
    public bool HasHistory => BestScore != null;

    public bool HasRegressedALittle
    {
        get => _hasRegressedALittle;
        private set => Notifier.SetProperty(ref _hasRegressedALittle, value);
    }

    public bool HasRegressedALot
    {
        get => _hasRegressedALot;
        private set => Notifier.SetProperty(ref _hasRegressedALot, value);
    }

    public bool HasProgressed
    {
        get => _hasProgressed;
        private set => Notifier.SetProperty(ref _hasProgressed, value);
    }

    public string ScoreChangeCaption
    {
        get => _scoreChangeCaption;
        private set => Notifier.SetProperty(ref _scoreChangeCaption, value);
    }

    public bool IsBeginUnsynchUnknown => Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount == null;
    
    public bool IsEndUnsynchUnknown => Item.Attributes?.SyncInfo?.UnsynchedEndLineCount == null;
    
    /// <summary>
    /// The band runs from 67% of one below the threshold up to one below it. With a threshold of
    /// 10, high is 9 and low is (int)(9 * 0.67) = 6. A null count gives false.
    /// </summary>
    public bool IsBeginUnsynchedALittle
    {
        get
        {
            var high = Settings.UnsynchBeginLineCountPenaltyThreshold - 1;
            var low = (int)(high * 0.67f);
            var lineCount = Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount;
            return lineCount?.IsBetween(low, high) ?? false;
        }
    }

    public bool IsBeginUnsynchedALot
    {
        get
        {
            var lineCount = Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount;
            return lineCount?.IsBetween(Settings.UnsynchBeginLineCountPenaltyThreshold, int.MaxValue) ?? false;
        }
    }

    /// <summary>
    /// Uses the same band rule as the begin count, applied to the end threshold and the end count.
    /// </summary>
    public bool IsEndUnsynchedALittle
    {
        get
        {
            var high = Settings.UnsynchEndLineCountPenaltyThreshold - 1;
            var low = (int)(high * 0.67f);
            var lineCount = Item.Attributes?.SyncInfo?.UnsynchedEndLineCount;
            return lineCount?.IsBetween(low, high) ?? false;
        }
    }

    public bool IsEndUnsynchedALot
    {
        get
        {
            var lineCount = Item.Attributes?.SyncInfo?.UnsynchedEndLineCount;
            return lineCount?.IsBetween(Settings.UnsynchEndLineCountPenaltyThreshold, int.MaxValue) ?? false;
        }
    }

    /// <summary>
    /// A missing count adds 0, so the value is never null even though the type allows it.
    /// </summary>
    public int? UnsynchedBeginEndLineCount => (Item.Attributes?.SyncInfo?.UnsynchedBeginLineCount ?? 0)
        + (Item.Attributes?.SyncInfo?.UnsynchedEndLineCount ?? 0);

    /// <summary>
    /// When SyncInfo or its score is null, the lifted comparisons are false, so none of the three
    /// band flags is set.
    /// </summary>
    public bool IsScoreLow => Item.Attributes?.SyncInfo?.Score < 0.96f;
    public bool IsScoreMedium => Item.Attributes?.SyncInfo?.Score >= 0.96f && Item.Attributes.SyncInfo.Score < 0.98f;
    public bool IsScoreHigh => Item.Attributes?.SyncInfo?.Score >= 0.98f;

    public float? ScoreChange
    {
        get => _scoreChange;
        private set 
        {
            if (!Notifier.SetProperty(ref _scoreChange, value))
                return;

            Notifier.OnPropertyChanged(nameof(ScoreChange));
        }
    }

    public float? BestScore
    {
        get => _bestScore;
        private set 
        {
            if (!Notifier.SetProperty(ref _bestScore, value))
                return;

            Notifier.OnPropertyChanged(nameof(BestScore));
        }
    }

    public IReadOnlyList<TranscriptSyncInfo>? SyncHistory
    {
        get => _syncHistory;
        private set
        {
            if (!Notifier.SetProperty(ref _syncHistory, value))
                return;

            Notifier.OnPropertyChanged(nameof(SyncHistory));
        }
    }

    /// <summary>
    /// Returns an empty list if the case cannot be held, the transcript file does not exist, or any
    /// exception is thrown (which is logged). Otherwise it stores the history and refreshes the
    /// derived values.
    /// </summary>
    public IReadOnlyList<TranscriptSyncInfo> LoadHistory()
    {
        if (!ViewModelContext.Case.TryHold(out var holder))
            return [];

        try
        {
            using (holder)
            {
                var filePath = Item.Transcript.GetAbsoluteFilePath();
                if (!ViewModelContext.FileManager.IsFile(filePath))
                    return [];

                var depo = XmlUtil.Load<TranscriptDto>(filePath);
                // Only the first deposition entry in the file is read. If there are no depositions
                // or the conversion fails, the history becomes empty. distinct: false keeps
                // repeated entries.
                if (depo.Depositions is not { } p ||
                    !p[0].SyncHistory.TryCreateEach<TranscriptSyncInfo>(out var syncInfos, distinct: false))
                    syncInfos = ReadOnlyArray<TranscriptSyncInfo>.Empty;

                SyncHistory = syncInfos;
                Refresh();

                return syncInfos;
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
            return [];
        }
    }

    /// <summary>
    /// The file is rewritten only when its first deposition has a history element. The in-memory
    /// history is cleared and refreshed in either case, and exceptions are logged.
    /// </summary>
    public void DeleteHistory()
    {
        if (!ViewModelContext.Case.TryHold(out var holder))
            return;

        try
        {
            using (holder)
            {
                var filePath = Item.Transcript.GetAbsoluteFilePath();
                var xml = XmlUtil.Load<TranscriptDto>(filePath);
                var depo = xml?.Depositions?[0];
                if (depo?.SyncHistory != null)
                {
                    depo.SyncHistory = [];

                    XmlUtil.Save(xml!, filePath, ViewModelContext.FileManager);
                }

                SyncHistory = [];
                Refresh();
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }

    protected override void BindItem(Deposition item)
    {
        base.BindItem(item);

        // Subscribes so later sync info changes rerun Refresh. UnbindItem removes the same handler
        // so an old item stops updating this view model.
        item.GetAttributes().SyncInfoChanged += TranscriptSyncStatusItemViewModel_SyncInfoChanged;

        Refresh();
    }

    protected override void UnbindItem(Deposition item)
    {
        base.UnbindItem(item);

        item.GetAttributes().SyncInfoChanged -= TranscriptSyncStatusItemViewModel_SyncInfoChanged;
    }

    protected void Refresh()
    {
        // Both a history and current sync info are needed. Otherwise BestScore becomes null, which
        // later forces the change to 0.
        if (SyncHistory is { Count: > 0 } && Item.Attributes?.SyncInfo != null)
        {
            var best = SyncHistory.Select(h => h.Score).DefaultIfEmpty().Max();
            BestScore = best;
        }
        else
            BestScore = null;

        var segments = Item.Children.ReadOnly;
        // When there are no child segments, Duration keeps its previous value.
        if (segments.Count > 0)
            Duration = segments.Select(c => c.Duration).Sum();

        // The change is the current score minus the best history score. For example, current 0.95
        // and best 0.97 give -0.02.
        var change = Item.Attributes?.SyncInfo?.Score is { } newScore && BestScore is { } oldScore ? newScore - oldScore : 0f;
        ScoreChange = change;
        // Changes under 1% in size get two decimals and larger ones get one. A change of -0.02
        // uses P1, while 0.005 uses P2 and gets a leading '+'.
        ScoreChangeCaption = change.ToString(Math.Abs(change) < 0.01f ? "P2" : "P1")
            .Pipe(s => change > 0f ? $"+{s}" : s);

        const float hysteresis = 0.001f;
        const float hysteresis2x = 0.0299f;

        // A change of at least 0.001 counts as progress. A change from -0.0299 to -0.001 is a
        // small regression, and anything below -0.0299 is a large one. A change of -0.02 is small
        // and -0.03 is large. Values strictly between -0.001 and 0.001 set no flag.
        HasRegressedALittle = change is >= -hysteresis2x and <= -hysteresis;
        HasRegressedALot = change < -hysteresis2x;
        HasProgressed = change >= hysteresis;

        // These properties are computed on read and have no setters, so they are announced here
        // after each refresh.
        Notifier.OnPropertyChanged(nameof(IsBeginUnsynchedALittle));
        Notifier.OnPropertyChanged(nameof(IsBeginUnsynchedALot));
        Notifier.OnPropertyChanged(nameof(IsEndUnsynchedALittle));
        Notifier.OnPropertyChanged(nameof(IsEndUnsynchedALot));
        Notifier.OnPropertyChanged(nameof(IsBeginUnsynchUnknown));
        Notifier.OnPropertyChanged(nameof(IsEndUnsynchUnknown));
        Notifier.OnPropertyChanged(nameof(HasSyncInfo));
        Notifier.OnPropertyChanged(nameof(HasHistory));
        Notifier.OnPropertyChanged(nameof(IsScoreLow));
        Notifier.OnPropertyChanged(nameof(IsScoreMedium));
        Notifier.OnPropertyChanged(nameof(IsScoreHigh));
        // Raising Item as well lets bindings to item data re-read it after the sync info changes.
        Notifier.OnPropertyChanged(nameof(Item));
    }

    private void TranscriptSyncStatusItemViewModel_SyncInfoChanged(object? sender, EventArgs e) => Refresh();

    private TimeSpan _duration;
    private IReadOnlyList<TranscriptSyncInfo>? _syncHistory;
    private float? _bestScore;
    private bool _hasRegressedALittle;
    private bool _hasRegressedALot;
    private bool _hasProgressed;
    private float? _scoreChange;
    /// <summary>
    /// Starts empty so the caption is not null before the first Refresh.
    /// </summary>
    private string _scoreChangeCaption = string.Empty;
}
