/*
 * Schedules playlist scenes into timelines for an encoding profile, using a rasterizer, a working
 * folder and named pipe sources. An optional dictionary caches stills by a string key.
 */
using OblaRo.Graphics.Composition;
using OblaRo.Media.Timelines;
using OblaRo.Threading;

namespace OblaRo.IO.Export
{
	public interface IPlaylistScheduler
	{
		Task<IReadOnlyList<Timeline>> Schedule(
			IReadOnlyList<PlaylistScene> scenes,
			EncodingProfile profile,
			ISceneRasterizer rasterizer,
			string workingFolder,
			Dictionary<string, ExportPipeSource> pipeSources,
			IExecutionStatus status,
			Dictionary<string, string>? stillCache = null);
	}
}
