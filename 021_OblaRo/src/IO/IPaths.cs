/*
 * Application and system paths, with path preparation and a path comparer.
 */
namespace OblaRo.IO
{
	public interface IPaths :
		IAppPaths,
		ISystemPaths
	{
		string Prepare(string path, PathPrepareFlags options = PathPrepareFlags.None);
		IPathComparer Comparer { get; }
	}
}
