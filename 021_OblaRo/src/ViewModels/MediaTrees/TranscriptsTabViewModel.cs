using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Properties;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A view model for viewing transcripts.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITranscriptsTabViewModel))]
public class TranscriptsTabViewModel
    : MediaTabViewModelBase<Deposition>,
      ITranscriptsTabViewModel
{
    /// <summary>
    /// Gets the command parameter that will be used to support importing transcripts.
    /// </summary>
    /// <value>
    /// The command parameter that will be used to support importing transcripts.
    /// </value>
    public ImportCommandParameter ImportTranscriptsCommandParameter { get; }
        = new ImportCommandParameter { Format = ImportFormat.Transcripts };

    /// <summary>
    /// Initializes a new instance of the TranscriptsTabViewModel class.
    /// </summary>
    /// <param name="context">The context which provides data for this view model.</param>
    public TranscriptsTabViewModel(IMediaTreeContext<Deposition> context)
        : base(context)
    {
        // The two filters split transcripts on the synchronized flag. Together they cover both
        // states.
        LocalFilters.AddRange([
            Option.Create("Synced Transcripts", RecordSearchFilter.ForDeposition(hasSynchedTranscript: true)),
            Option.Create("Unsynced Transcripts", RecordSearchFilter.ForDeposition(hasSynchedTranscript: false))
        ]);
    }

    /// <see cref="IMediaTabViewModel.OnAdd"/>
    protected override Task OnAdd()
    {
        // Adding starts a transcript import rather than creating a blank record. It reuses the
        // same parameter the import command binds to, so both paths import with the Transcripts
        // format.
        return Commands.Import.Execute(ImportTranscriptsCommandParameter);
    }

    /// <see cref="IMediaTreeViewModel.CanShowName"/>
    public override bool CanShowName => false;

    /// <see cref="IMediaTreeViewModel.CanShowBatesNumber"/>
    public override bool CanShowBatesNumber => false;
}
