/*
 * Canvas view model built on the shared image-writer context, with a new instance for each
 * dependency.
 */
using Humanizer;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;

using System.Collections.Immutable;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageWriterViewModel))]
    public class ImageWriterViewModel : CanvasViewModel, IImageWriterViewModel
    {
        /// <summary>
        /// Each instance gets its own settings object, which no other view model shares.
        /// </summary>
        public ImageWriterSettings Settings { get; } = new();

        public ImageWriterViewModel(IImageWriterContext canvasContext)
            : base(canvasContext)
        {
            DisplayName = "Image";

            // Set after the base constructor runs, so this value replaces any value the base set.
            IsInteractionEnabled = false;
        }
    }
}
