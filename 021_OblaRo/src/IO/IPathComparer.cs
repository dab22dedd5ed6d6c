/*
 * Compares path strings for equality and tests for the same file, the same volume and a path
 * prefix.
 */
namespace OblaRo.IO
{
	public interface IPathComparer : IEqualityComparer<string>
	{
		bool IsSameFile(string path1, string path2);
		bool IsSameVolume(string path1, string path2);
		bool PathBeginsWith(string path, string beginsWith);
		bool IsCaseSensitive { get; }
	}
}
