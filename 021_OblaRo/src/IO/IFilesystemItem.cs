/*
 * A node in a filesystem tree, such as a file, folder, volume or host, that holds children, loads
 * its contents on request and can find its parent.
 */
using OblaRo.Threading;

namespace OblaRo.IO
{
	public interface IFilesystemItem :
		IObservableObject,
		IEquivalence,
		IParent<IFilesystemItem>,
		IHierarchic,
		IChild<IFilesystemItem>,
		IDraggable,
		ICanClone<IFilesystemItem>,
		IHasPath
	{
		bool AddChild(IFilesystemItem child);
		/// <summary>
		/// The two flags choose whether folders, files or both are loaded, and the load runs under
		/// an execution status.
		/// </summary>
		Task LoadContents(bool includeFolders, bool includeFiles, IExecutionStatus status);
		void ClearChildren();
		IFilesystemItem? FindParent();

		string DisplayName { get; }
		bool Exists { get; }
		bool IsFile { get; }
		bool IsFolder { get; }
		bool IsVolume { get; }
		bool IsHost { get; }
		long ByteLength { get; }
		string TypeDescription { get; }
		bool HasSubfolder { get; }
		bool HasLoadedContents { get; }
		FilesystemItemType Type { get; }
		int SortClass { get; }
		IFileManager FileManager { get; }
	}
}
