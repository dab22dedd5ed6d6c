/*
 * A media bar view model that is registered as a singleton under IMediaBarViewModel and takes its
 * behavior entirely from MediaBarViewModelBase, handing it the tab models, transcript toolkit,
 * themes and context.
 */
namespace OblaRo.ViewModels
{
  /// <summary>
  /// The attribute arguments request one shared instance, resolved through IMediaBarViewModel.
  /// </summary>
  [ServiceRegistration(CreationPolicy.Singleton, typeof(IMediaBarViewModel))]
  public class MediaBarViewModel : MediaBarViewModelBase, IMediaBarViewModel
  {
    /// <summary>
    /// Each argument passes unchanged, in order, to the base; videosTabModel holds the audiovisuals
    /// tab and presentationsTabModel the media scripts tab.
    /// </summary>
    public MediaBarViewModel(
      MediaTrees.IDocumentsTabViewModel documentsTabModel,
      MediaTrees.IAudiovisualsTabViewModel videosTabModel,
      MediaTrees.ITranscriptsTabViewModel transcriptsTabModel,
      MediaTrees.IDesignationsTabViewModel designationsTabModel,
      MediaTrees.IMediaScriptsTabViewModel presentationsTabModel,
      MediaTrees.ITimelineScriptsTabViewModel timelineScriptsTabModel,
      MediaTrees.INotebooksTabViewModel notebooksTabModel,
      MediaTrees.IModelsTabViewModel modelsTabModel,
      Transcripts.ITranscriptToolkit transcriptToolkit,
      Themes.IThemeManager themes,
      IViewModelContext viewModelContext) : base(
        documentsTabModel,
        videosTabModel,
        transcriptsTabModel,
        designationsTabModel,
        presentationsTabModel,
        timelineScriptsTabModel,
        notebooksTabModel,
        modelsTabModel,
        transcriptToolkit,
        themes,
        viewModelContext)
    { }
  }
}
