/*
 * A file at a path, with its manager, existence, name and size.
 */
namespace OblaRo.IO
{
	public interface IFile : IHasPath, IEquivalence
	{
		IFileManager FileManager { get; }
		bool Exists { get; }
		string Filename { get; }
		long FileSize { get; }
	}
}
