/*
 * Searches the open case's media records for the trimmed query and turns the matches into results
 * that, when run, ask the media bar to show that record. BeginSession only checks whether a case
 * can be held, to set IsAvailable for the session, and each Search takes its own hold for as long
 * as the repository read lasts.
 */
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.ViewModels;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// The unified search's "In this case" group: the media records of the open case whose
/// searchable fields contain the query.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUnifiedSearchMediaProvider))]
public class UnifiedSearchMediaProvider : IUnifiedSearchMediaProvider
{
    private const int MaxResults = 10;
    private const int MinQueryLength = 2;

    private readonly ICommandContext _context;

    public UnifiedSearchMediaProvider(ICommandContext commandContext)
    {
        _context = commandContext;
    }

    public string GroupName => "In this case";
    public int GroupOrder => 1;
    public string FilterName => "Media";
    public bool IsAvailable { get; private set; }

    public void BeginSession()
    {
        // The hold is released at once, so IsAvailable records only whether a case was open when
        // the session began.
        IsAvailable = _context.Case.TryHold(out var @case);
        @case?.Dispose();
    }

    public async Task<IReadOnlyList<UnifiedSearchResultViewModel>> Search(string query, CancellationToken ct)
    {
        query = query.Trim();

        // A query such as " a " trims to one character and returns no results.
        if (query.Length < MinQueryLength)
            return Array.Empty<UnifiedSearchResultViewModel>();

        // The case may have closed since BeginSession, so the hold is taken again here.
        if (!_context.Case.TryHold(out var @case))
            return Array.Empty<UnifiedSearchResultViewModel>();

        using (@case)
        {
            var options = new RecordSearchOptions(RecordSearchFilter.AllMediaTypes, MaxResults)
            {
                Query = query,
                QueryMatchLevel = RecordSearchQueryMatchLevel.Contains,
            };

            using var read = await @case.Repository.OpenRead(ct);
            // OfType drops any non-media records, so fewer than MaxResults results can come back.
            var records = (await read.FindRecords(options, ct)).OfType<IMediaRecord>().ToList();

            return records
                .Select(r => new UnifiedSearchResultViewModel(
                    title: r.GetLabel(),
                    subtitle: $"{r.Barcode}  ·  {r.MediaType.GetLabel()}",
                    groupName: GroupName,
                    execute: () => ShowInMediaBar(r)))
                .ToList();
        }
    }

    private Task ShowInMediaBar(IMediaRecord @record) =>
        _context.Messenger.SendAsync(new ShowInMediaBarMessage(@record, null, true));
}
