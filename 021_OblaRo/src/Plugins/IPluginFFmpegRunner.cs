using System;
using System.Collections.Generic;
using System.Threading;

namespace OblaRo.Plugins;

// Runs ffmpeg/ffprobe over one deposition's media. inputIdOrBarcode names a video segment whose
// file is the input; %input% in the arguments is replaced by its path, after confinement.
// outputPath may be relative to the plugin's extension folder; %extdir% substitutes that folder.
public interface IPluginFFmpegRunner
{
    /// <summary>
    /// inputIdOrBarcode must name a video segment; %input% gets its path only after confinement,
    /// and a relative outputPath resolves against the extension folder.
    /// </summary>
    PluginFFmpegResult Run(string inputIdOrBarcode, IReadOnlyList<string> arguments, string outputPath,
                           Action<double, string>? progress, CancellationToken cancellationToken);
}
