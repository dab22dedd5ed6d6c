using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Rendering;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Presentation.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.IO;
using OblaRo.ViewModels.Presentation;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// Image Export of a document whose page holds a saved highlight, the dialog's "annotations only" ticked as its check
/// box does; the commands run behind their licence gate and the written images are read back.
/// </summary>
[Collection(nameof(RecordLoading))]
public class ImageExportAnnotationJobsTests
{
    /// <summary>The program's BackgroundPresentationHost, drawing with Skia into memory in place of its OpenGL device.</summary>
    internal sealed class BackgroundHost(IPresentationComposer composer, IPresentationInteractionController interaction, IPresentationBindingContext bindings)
        : CaptureCompositionHost<ISkiaFrameContext>(() => new SkiaRenderTarget { IsCapture = true, ExcludesChrome = true },
            new SkiaRenderer(SynchronousDispatcher.Default), interaction, bindings), IBackgroundPresentationHost
    {
        public IPresentationComposer Composer => composer;
        public bool ShowsPresentationBackground { get; set; }
        public override Composition Attach(Composition composition, AttachMode mode = AttachMode.Default) =>
            base.Attach(composer.WithPaneInset(composition).WithPresentationBackgroundVisibility(ShowsPresentationBackground), mode);
    }

    [Fact]
    public async Task APageWithASavedHighlightExportsWithItsAnnotatedImageAndAnnotationsOnlyExportsThatAlone()
    {
        var (app, held) = await AnnotationSaveJobsTests.ViewerApp(shell => shell.RegisterType<BackgroundHost>().As<IBackgroundPresentationHost>());
        using var _ = app;
        using var __ = held;
        var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("PX1.1"))));
        await AnnotationSaveJobsTests.ShowAndDraw(app, page, new Extent(100, 100, 300, 200));
        Assert.True((await new AnnotationSaveJobsTests.SaveAnnotations(app.Get<ICommandContext>()).Run(app.Get<IPresentationContext>().Viewer, held)).IsCompleted);
        var document = (await held.Repository.Read(r => r.Select<Document>())).Single(d => d.Id == "PX1");
        var annotationsOnly = false;
        app.Navigation.Answer = dialog => dialog is ImageExportViewModel export ? RecordEditJobsTests.Accept(export, () => export.IncludeAnnotationsOnly = annotationsOnly) : null;
        var command = new ExportJobsTests.ExportImages(app.Get<Func<ICaseContext, IImageExportViewModel>>(), app.Get<Func<ExportSettings, ICaseContext, IExportContext>>(), app.Get<IMediaProvider>(), app.Get<ICommandContext>());
        // Each image written, by name, with its count of the highlight's yellow pixels: much red and green, little blue.
        async Task<(string, int)[]> Export()
        {
            foreach (var written in Directory.CreateDirectory(held.CasePaths.ExportsFolder).GetFiles()) written.Delete();
            Assert.True((await command.Run(new RecordCommandParameter { Records = document.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            return Directory.GetFiles(held.CasePaths.ExportsFolder).Order(StringComparer.Ordinal).Select(png =>
            {
                using var bitmap = SKBitmap.Decode(png);
                return (Path.GetFileName(png), bitmap.Pixels.Count(p => p.Red > 150 && p.Green > 150 && p.Blue < 100));
            }).ToArray();
        }

        var both = await Export();
        annotationsOnly = true;
        var alone = await Export();

        // The annotated image, with the highlight, then the page alone.
        Assert.Equal(["PX1.1.1.png", "PX1.1.png"], both.Select(b => b.Item1));
        Assert.True(both[0].Item2 > 0);
        Assert.Equal(0, both[1].Item2);
        Assert.Equal("PX1.1.1.png", Assert.Single(alone).Item1);
    }
}
