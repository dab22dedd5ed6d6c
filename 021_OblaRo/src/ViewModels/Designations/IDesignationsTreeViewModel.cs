/*
 * A media tree view model that also exposes a transcript toolkit.
 */
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
    public interface IDesignationsTreeViewModel : IMediaTreeViewModel
    {
        ITranscriptToolkit TranscriptToolkit { get; }
    }
}
