using System;
using System.Threading;

namespace OblaRo.Plugins;

// The only path from the page rasterizer to a plugin: one page, at a requested pixel size,
// returned as an image. Paths and file handles never cross it; OblaRo.Graphics does the render
// internally and hands back encoded bytes. The ctx.imaging capability gates this one as it
// does the video and file reads.
public interface IPluginImaging : IDisposable
{
    /// <summary>
    /// Answers with encoded image bytes only, never a path or file handle, so the plugin never
    /// touches the source file.
    /// </summary>
    PluginImage Render(string idOrBarcode, PluginImageOptions options, CancellationToken cancellationToken);
}
