/*
 * Canvas view model contract with image-writer settings and a replaceable canvas list as its
 * content.
 */
using OblaRo.Drawing;
using OblaRo.Settings;

namespace OblaRo.ViewModels
{
    public interface IImageWriterViewModel : ICanvasViewModel
    {
        ImageWriterSettings Settings { get; }

        ICanvasList Content { get; set; }
    }
}
