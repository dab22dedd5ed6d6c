using OblaRo.Models;
using OblaRo.Spatial;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Drawing {
  public class ImageDrawing : MediaDrawing {
    public ImageDrawing(MediaRecordSet record) : base(record) {
      DisplayName = "Page";
      CanUserCrop = true;
    }


    /// <summary>
    /// The clone shares this drawing's record set.
    /// </summary>
    public override CanvasDrawing CloneEmpty()
      => new ImageDrawing(RecordSet);


    /// <summary>
    /// Fits the image to the given resolution. This can result in upscaling.
    /// </summary>
    public Task<bool> FitToResolution(SizeI resolution, CancellationToken token = default) {
      // Only the height of the resolution is passed on. With no media the result is false. The
      // task is already complete when returned.
      var result = Media?.Enhance(resolution.Height, token)
        ?? false;

      return Task.FromResult(result);
    }
  }
}
