/*
 * Contract for a preview window that plays one deposition segment with its transcript lines
 * between a begin time and an end time.
 */
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface IDesignationPreviewViewModel : IWindowViewModel, IHasDisplay, ICanvasViewModel, ICanTransformToScreen, IHasCanvasContext
    {
        Task PlayPreview(DepositionSegment segment, IReadOnlyList<ITranscriptLineViewModel> lines, double beginTime, double endTime);
    }
}
