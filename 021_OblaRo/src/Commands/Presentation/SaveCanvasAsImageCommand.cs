/*
 * Writes the shown presentation to a user-chosen PNG file and posts a message naming the path.
 * With Globals.HasFeature_Obsidian set, it captures the content host and copies the raster to
 * disk. Otherwise it raises the shared minimum vertical resolution setting, loads all descendant
 * media, lets the renderer save, and then restores the setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OblaRo;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

// ReSharper disable once CheckNamespace
namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Lets the user save the current presentation as an image.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton)]
    public class SaveCanvasAsImageCommand : PresentationViewModelCommandBase, ISaveCanvasAsImageCommand
    {
        public SaveCanvasAsImageCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Save Presentation as Image";
            Category = CommandCategory.Presentation;
            // Marked long-running because execution awaits a dialog, media loading and file
            // output.
            IsLongRunning = true;
        }

        /// <summary>
        /// Always enabled; a null view model is turned away in ExecuteOverride instead.
        /// </summary>
        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            return true;
        }

        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext,
            IExecutionStatus status)
        {
            if (viewModel == null)
            {
                return CommandResult.Cancelled;
            }

            var saveFilter = new FileFilter("PNG file", ".png");
            var info = await this.CommandContext.NavigationService.ShowSaveFileDialog(saveFilter,folderPath:null, title:"Save Image As");

            // Dismissing the dialog, or getting anything other than exactly one path (such as zero
            // or two), cancels without writing.
            if (!info.Result || info.Paths.Count != 1)
            {
                return CommandResult.Cancelled;
            }

            var path = info.Paths[0];

            if (Globals.HasFeature_Obsidian)
            {
                using var raster = await viewModel.ContentHost.Capture(RasterEncoding.Png, CaptureContent.Composite, status.CancellationToken);

                // FileMode.Create overwrites an existing file, and FileShare.None keeps other
                // openers out until the copy finishes and both usings dispose.
                using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                raster.Stream.CopyTo( fileStream );
            }
            else
            {
                var renderer = viewModel.Content?.Renderer;

                if (renderer == null)
                {
                    return CommandResult.Cancelled;
                }

                // The view model must also implement ICanvasViewModel here; the direct cast throws
                // otherwise.
                var media = ((ICanvasViewModel)viewModel).Content.DescendantMediaDrawings;

                var rez = this.CommandContext.AppSettings.Presentation.CaptureVerticalResolution;

                var originalRez = this.CommandContext.AppSettings.Presentation.MinVerticalResolution;

                // The capture resolution replaces the shared MinVerticalResolution while saving:
                // with capture 2160 and minimum 720, the setting reads 2160 until the finally
                // block puts 720 back.
                this.CommandContext.AppSettings.Presentation.MinVerticalResolution = rez;

                try
                {
                    await Task.Delay(500);

                    // All media sources load concurrently, and the file is written only after
                    // every load finishes; a failed or cancelled load skips the save but still
                    // reaches the finally block.
                    await Task.WhenAll(media.Select(m => m.LoadSource(viewModel.PresentationContext, status.CancellationToken)));

                    await renderer.SaveToFile(path, rez);
                }
                finally
                {
                    this.CommandContext.AppSettings.Presentation.MinVerticalResolution  = originalRez;
                }
            }

            // A reference comparison against the navigation service's viewer picks the wording of
            // the notice.
            if(viewModel == this.CommandContext.NavigationService.Presentation.Viewer)
            {
                this.CommandContext.Messenger.Notify($"Saved viewer content: '{ path}'");
            }
            else
            {
                this.CommandContext.Messenger.Notify($"Saved presentation content: '{ path}'");
            }

            return CommandResult.Completed;
        }
    }
}
