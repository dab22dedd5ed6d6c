/*
 * A record tree item that also exposes a transcript toolkit.
 */
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
    public interface IDesignationsTreeItemViewModel : ITreeRecordViewModel
    {
        ITranscriptToolkit TranscriptToolkit { get; }
    }
}
