using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// Summarises the media records selected in a media tree: the record's name for one record, the
/// count for several, nothing for none.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaSummaryViewModel))]
public class MediaSummaryViewModel : ViewModelBase, IMediaSummaryViewModel
{
    private IReadOnlyArray<ICaseRecord> _records = ReadOnlyArray<ICaseRecord>.Empty;

    public MediaSummaryViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
    }

    public IReadOnlyArray<ICaseRecord> Records
    {
        get => _records;
        set
        {
            _records = value ?? ReadOnlyArray<ICaseRecord>.Empty;
            OnPropertyChanged(nameof(Records));
            OnPropertyChanged(nameof(SummaryText));
        }
    }

    public string SummaryText => _records.Count switch
    {
        0 => string.Empty,
        1 => _records[0].Name ?? string.Empty,
        var count => $"{count} records",
    };

    public void Clear() => Records = ReadOnlyArray<ICaseRecord>.Empty;
}
