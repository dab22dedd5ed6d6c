/*
 * Audiovisuals tab view model. It offers three local search filters, one each for audiovisual,
 * segment and clip records. For Add, it opens the file browser at the current case's audiovisuals
 * folder.
 */
namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAudiovisualsTabViewModel))]
public sealed class AudiovisualsTabViewModel
    : MediaTabViewModelBase<Audiovisual>, IAudiovisualsTabViewModel
{
    public AudiovisualsTabViewModel(IMediaTreeContext<Audiovisual> context)
        : base(context)
    {
        LocalFilters.AddRange([
            Option.Create<RecordSearchFilter>("Audiovisuals", new(MediaType.Audiovisual), false),
            Option.Create<RecordSearchFilter>("AV Segments", new(MediaType.Segment), false),
            Option.Create<RecordSearchFilter>("AV Clips", new(MediaType.Clip), false)
        ]);
    }

    protected override Task OnAdd()
    {
        // If no case context can be held, Add finishes at once without opening anything.
        if (!ViewModelContext.Case.TryHold(out var caseContext)) {
            return Task.CompletedTask;
        }
        using (caseContext) {
            return Commands.ShowFileBrowser.Execute(caseContext.CasePaths.AudiovisualsFolder);
        }
    }
}
