/*
 * Models a shell namespace item, such as a file, folder, drive or virtual location, by an absolute
 * ID list that each instance owns and frees on dispose or finalization. Construction resolves a
 * parent chain by trimming the last ID up to the desktop root. LoadShellInfo then fills name,
 * path, type, sort class, size and dates from the shell and the file manager. LoadContentsInternal
 * lists children through a ShellFolder, and icons come from a cache keyed by shell icon index that
 * all instances share.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Services.Media;
using OblaRo.Threading;
using OblaRo.Win32;
using OblaRo.Win32.Constants;

namespace OblaRo.IO;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IWpfFilesystemItem), typeof(IFilesystemItem))]
public class WindowsFilesystemItem : FilesystemItem<WindowsFilesystemItem>, IWpfFilesystemItem, IDisposable
{
	#region Fields
	private WindowsFilesystemItem? _parent = null;
	/// <summary>
	/// A null result from CreateIcon is cached too, so an index without an icon is not retried.
	/// </summary>
	private static readonly ConcurrentDictionary<int, BitmapSource?> _iconCache = new();
	private BitmapSource? _iconImageSource = null;
	/// <summary>
	/// Holds -1 until LoadShellInfo stores the index reported by SHGetFileInfo.
	/// </summary>
	private int _iconIndex = unchecked((int)0xffffffff);
	/// <summary>
	/// True for roots and items with no filesystem path; such items keep reporting subfolders, even
	/// after ClearChildren.
	/// </summary>
	private bool _forceHasSubfolder = false;
	private bool _isDisposed;
	#endregion

	#region Constructors
	/// <summary>
	/// The path is expanded and parsed into an absolute ID list, and a failed HRESULT throws.
	/// Parent is resolved before LoadShellInfo because that method reads the parent's path and
	/// checks whether the parent is the Network folder.
	/// </summary>
	public WindowsFilesystemItem(string path, IFileManager fileManager) : base(fileManager)
	{
		path = fileManager.PreparePath(path, PathPrepareFlags.ExpandMacros);
		nint childIdList = 0;
		var result = Shell32.SHParseDisplayName(path, 0, ref childIdList, 0, out _);

		if (result != 0)
			Marshal.ThrowExceptionForHR(result);

		this.IsRoot = false;
		this.IdList = childIdList;

		this.Parent = this.FindParent();

		this.LoadShellInfo();
	}
	/// <summary>
	/// Takes ownership of absolutePIdl, which is freed when this item is disposed or finalized.
	/// </summary>
	private WindowsFilesystemItem(nint absolutePIdl, IFileManager fileManager, WindowsFilesystemItem? parent = null, bool isRoot = false) : base(fileManager)
	{
		this.IsRoot = isRoot;
		this.IdList = absolutePIdl;
		// Without a given parent, FindParent builds one, and that parent's constructor builds its
		// own, walking up to the desktop.
		this.Parent = parent ?? this.FindParent();
		this.LoadShellInfo();
	}
	~WindowsFilesystemItem()
	{
		this.Dispose(false);
	}
	#endregion
	
	#region Implementation of IFilesystemItem
	/// <inheritdoc/>
	public bool IsRoot { get; }
	/// <inheritdoc/>
	public sealed override IFilesystemItem? Parent { get => _parent; set => this.Notifier.SetProperty(ref _parent, (WindowsFilesystemItem?)value); }

	#endregion
	
	#region Cross-Platform Members
	/// <inheritdoc/>
	public override string ToString()
	{
		var path = this.Path;
		var diagnostic = string.IsNullOrWhiteSpace(path) ? this.DisplayName : path;
		return this.ToDiagnostic(diagnostic);
	}
	/// <inheritdoc/>
	public override IFilesystemItem Clone(bool deepCopy = false)
	{
		return new WindowsFilesystemItem(Shell32.ILClone(this.IdList), this.FileManager);
	}
	/// <inheritdoc/>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		// Two items are equivalent when the shell compares their ID lists as equal; path and name
		// are not consulted.
		return other is WindowsFilesystemItem wfsi && AreIDsEqual(this.IdList, wfsi.IdList);
	}
	/// <inheritdoc/>
	public override void ClearChildren()
	{
		// Notifications are suspended while children are cleared, and items with forced subfolders
		// get HasSubfolder back so they still look expandable.
		using (this.BeginNotifySuspensionScopeLocked(false))
		{
			base.ClearChildren();
			if (_forceHasSubfolder) this.HasSubfolder = true;
		}
	}
	/// <inheritdoc/>
	public override IFilesystemItem? FindParent()
	{
		if (this.IsRoot)
			return null;

		if (this.Parent is WindowsFilesystemItem wfsi)
			return wfsi;

		// The clone is trimmed in place; when trimming succeeds, the new parent item owns it.
		nint parentIdList = Shell32.ILClone(this.IdList);

		// Returns false if there's no ID left
		if (!Shell32.ILRemoveLastID(parentIdList))
		{
			// When nothing was left to remove and the list is the desktop's, the clone is freed
			// and a fresh desktop root is returned instead.
			if (IsSpecialFolder(CSIDL.DESKTOP, parentIdList))
			{
				FreeId(ref parentIdList);
				return CreateDesktop(this.FileManager);
			}
			
			Log.Warning($"Failed to get parent ID List for item: {this.DisplayName}");
			return null;
		}
		return new WindowsFilesystemItem(parentIdList, this.FileManager);
	}
	#endregion

	#region Public Members
	/// <inheritdoc/>
	public nint IdList { get; }
	/// <inheritdoc/>
	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion
	
	#region Protected Members
	/// <inheritdoc/>
	protected virtual void Dispose(bool disposing)
	{
		// The flag keeps Dispose and the finalizer from freeing the same ID list twice.
		if (!_isDisposed)
		{
			var idList = this.IdList;

			if (idList != IntPtr.Zero)
				FreeId(ref idList);
			
			_isDisposed = true;
		}
	}
	/// <inheritdoc/>
	protected override Task LoadContentsInternal(bool includeFolders, bool includeFiles, IExecutionStatus status)
	{
		if (!this.IsFolder)
		{
			return Task.CompletedTask;
		}
		
		nint pIdl;
		int countFetched;

		// Folders only gives FOLDERS, both gives FOLDERS | NONFOLDERS, and neither gives 0.
		var flags = (includeFolders ? ShContF.FOLDERS : 0) | (includeFiles ? ShContF.NONFOLDERS : 0);
		var children = new List<IFilesystemItem>();

		using (var shellFolder = new ShellFolder(this))
		{
			var result = shellFolder.Api.EnumObjects(IntPtr.Zero, flags, out var enumIdList);

			if (result != 0)
				Marshal.ThrowExceptionForHR(result);

			if (enumIdList == null)
			{
				return Task.CompletedTask;
			}
			
			// Calculate progress.
			var progressStep = 0f;
			var filepath = this.Path;
			
			// The step is one over the number of disk entries in the folder, so 40 entries add
			// 0.025 per fetched item. If counting throws, the step stays 0 and no progress is
			// reported.
			if (filepath != null && this.FileManager.IsFolder(filepath))
			{
				try
				{
					var count = Directory.EnumerateFileSystemEntries(filepath).Count();
					progressStep = 1f / count;
				}
				catch
				{
					// Ignore
				}
			}
			
			// The loop ends when Next fails, yields no item or cancellation is requested. A failure on
			// one item is swallowed and enumeration goes on.
			do
			{
				try
				{
					result = enumIdList.Next(1, out pIdl, out countFetched);
					if (result < 0)
						break;

					if (countFetched != 1 || pIdl == IntPtr.Zero)
						break;

					// ILCombine appends the relative child ID to this item's list, giving an
					// absolute list that the new child owns; the relative ID is freed afterwards.
					var wfsi = new WindowsFilesystemItem(Shell32.ILCombine(this.IdList, pIdl), this.FileManager, this);
				
					if (wfsi.IsIncluded(includeFolders, includeFiles))
						children.Add(wfsi);
				
					FreeId(ref pIdl);
				}
				catch (Exception)
				{
					// Ignore
				}
				
				// Progress grows for every fetched item, including ones filtered out or failing.
				if (progressStep > 0f)
					status.PercentComplete += progressStep;
				
			} while (!status.CancellationToken.IsCancellationRequested);

			Marshal.ReleaseComObject(enumIdList);
		}

		// An empty result does not create the lazily built collection, but one that already exists
		// is replaced so stale children go away.
		if (children.Count > 0 || _children.IsValueCreated)
			this.Children.SetItems(new ReadOnlyArray<IFilesystemItem>(children));

		this.HasSubfolder = _forceHasSubfolder || children.Any(c => c.IsFolder);
		this.HasChildren = children.Count > 0;

		return Task.CompletedTask;
	}
	#endregion

	#region  Private Members
	/// <summary>
	/// Items with icon index 32 or 21, a blank name, or a name starting with a dot such as ".cache"
	/// are left out of listings.
	/// </summary>
	private bool IsValid => !_iconIndex.EqualsAny(32, 21) && this.DisplayName is { } displayName && !string.IsNullOrWhiteSpace(displayName) && !displayName.StartsWith('.');
	private bool IsIncluded(bool includeFolders, bool includeFiles)
	{
		if (!this.IsValid)
			return false;

		return includeFolders && this.IsFolder || includeFiles && this.IsFile;
	}
	/// <summary>
	/// Asks SHGetFileInfo for name, type text and icon index, then derives the path and classifies
	/// the item. SortClass starts at 1000 and becomes 1200 for files, 1100 for folders, 1300 for
	/// drive roots, 100 for a root named This PC, 200 for other roots and pathless items, and 1400
	/// for Network children.
	/// </summary>
	private void LoadShellInfo()
	{
		// True only for an existing folder with at least one subdirectory; enumeration stops at
		// the first one.
		bool HasSubfolder(string tPath) => this.FileManager.IsFolder(tPath) && Directory.EnumerateDirectories(tPath) is { } children && children.Any();
		
		const uint iconFlags = (uint)(AttributeFlags.PIDL | AttributeFlags.DISPLAYNAME | AttributeFlags.TYPENAME | AttributeFlags.ICON);

		var fileInfoSize = Marshal.SizeOf(new SHFILEINFO());
		SHFILEINFO fileInfo = default;

		Shell32.SHGetFileInfo(this.IdList, 0, ref fileInfo, fileInfoSize, (SHGFI)iconFlags);

		this.DisplayName = fileInfo.szDisplayName;

		var path = GetFilesystemPath(this.IdList);

		if (string.IsNullOrEmpty(path))
		{
			// With no path from the shell, the display name is appended to the parent's path.
			var parentPath = this.Parent?.Path;
			
			if (!string.IsNullOrEmpty(parentPath))
			{
				// This code catches the cases where Microsoft Explorer doesn't 
				// report a path, but instead a special case or namespace string like "::{82A5EA35-D9CD-47C5-9629-E15D2F714E6E} (CLSID_CommonPlaces)".
				//   In those cases, the file manager gives back a combined path that is a valid file or folder.
				
				path = System.IO.Path.Combine(parentPath, this.DisplayName);

				// The combined path is kept only when it names an existing file; otherwise it is
				// emptied.
				if (!this.FileManager.IsFile(path))
					path = string.Empty;
			}
		}

		// The form without macro expansion is used for disk queries below, while the expanded form
		// becomes Path.
		var native = this.FileManager.PreparePath(path);
		var result = this.FileManager.PreparePath(path, PathPrepareFlags.ExpandMacros);
		var isFile = false;
		var isFolder = false;

		try
		{
			isFile = this.FileManager.IsFile(path);
			isFolder = this.FileManager.IsFolder(path);
		}
		catch (ArgumentException)
		{
			// Ignore
		}
		
		// Roots and items with no filesystem path count as existing folders with subfolders.
		var forceHasSubfolder = string.IsNullOrEmpty(path) || this.IsRoot;
		_forceHasSubfolder = forceHasSubfolder;
		
		this.Path = result;
		this.SortClass = 1000;
		this.Exists = forceHasSubfolder || isFile || isFolder;
		
		if (isFile)
		{
			this.Type = FilesystemItemType.File;
			this.SortClass = 1200;
		}
		else if (forceHasSubfolder || isFolder)
		{
			this.Type = FilesystemItemType.Folder;
			this.SortClass = 1100;
		}
		
		this.HasSubfolder = forceHasSubfolder || isFolder && HasSubfolder(native);

		var fileInfo2 = isFile ? new FileInfo(native) : null;
		var folderInfo = isFolder ? new DirectoryInfo(native) : null;
		
		this.ByteLength = fileInfo2?.Length ?? 0;
		
		_iconIndex = fileInfo.iIcon;

		if (fileInfo2 is not null)
		{
			this.CreatedDate = fileInfo2.CreationTime;
			this.ModifiedDate = fileInfo2.LastWriteTime;
		}
		else if (folderInfo is not null)
		{
			this.CreatedDate = folderInfo.CreationTime;
			this.ModifiedDate = folderInfo.LastWriteTime;
		}

		var parentFilesystemItem = this.Parent as WindowsFilesystemItem;
		var trimmedPath = this.Path?.Trim(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
		
		// A path like C:\ trims to "C:", two characters with a colon second, so it is classed as a
		// drive.
		if (trimmedPath?.Length == 2 && trimmedPath[1] == ':')
		{
			this.Type = FilesystemItemType.Folder;
			this.SortClass = 1300;
		}
		else if (this.IsRoot || forceHasSubfolder)
		{
			// The display name must match this string exactly, so a differently worded name falls
			// into class 200.
			if (this.DisplayName == "This PC")
				this.SortClass = 100;
			else
				this.SortClass = 200;
		}
		else if (parentFilesystemItem?.IsSpecialFolder(CSIDL.NETWORK) == true)
		{
			this.Type = FilesystemItemType.Folder;
			// Children of the Network folder get a UNC path built from their name, so HOST becomes
			// \\HOST.
			this.Path = @$"\\{this.DisplayName}";
			this.SortClass = 1400;
		}

		this.TypeDescription = fileInfo.szTypeName;
	}
	private bool IsSpecialFolder(CSIDL csIdl)
	{
		return IsSpecialFolder(csIdl, this.IdList);
	}
	/// <summary>
	/// First asks for the FILESYSPATH name and frees the shell-allocated string. If that call fails
	/// or returns no pointer, falls back to SHGetPathFromIDList with a 260-character buffer.
	/// </summary>
	private static string GetFilesystemPath(nint pIdl)
	{
		// Note that the namespace can contain multiple 'path' locations,
		// such as different cloud drives. So GetPathFromIDList may not
		// be the way to get the 'real' or expected path.

		const SIGDN sigdn = SIGDN.FILESYSPATH;

		if (Shell32.SHGetNameFromIDList(pIdl, sigdn, out var pszName) == 0 && pszName != IntPtr.Zero) // HRESULT.S_OK
		{
			try
			{
				return Marshal.PtrToStringUni(pszName) ?? string.Empty;
			}
			finally
			{
				Marshal.FreeCoTaskMem(pszName);
			}
		}
		else
		{
			var pathDisplayNameBuf = new StringBuilder(260);
			Shell32.SHGetPathFromIDList(pIdl, pathDisplayNameBuf);
			return pathDisplayNameBuf.ToString();
		}
	}
	private BitmapSource? CreateIcon()
	{
		var icon = ShellImageList.GetIcon(_iconIndex, true);
		if (icon is null)
			return null;
		var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
		src.Freeze(); // We freeze so that background threads can use it.
		return src;
	}
	#endregion

	#region Implementation of iWpfFilesystemItem
	/// <inheritdoc/>
	public BitmapSource? Icon
	{
		get
		{
			var img = _iconImageSource;

			if (img is not null)
				return img;

			// The per-item field is checked first, then the shared cache. Two threads may both run
			// CreateIcon on a miss, but only one result is kept for the index.
			img = _iconCache.GetOrAdd(_iconIndex, (_) => this.CreateIcon());
			_iconImageSource = img;
			return img;
		}
	}
	#endregion

	#region Public Members

	/// <summary>
	/// Fetches the special folder's ID list, compares it with pIdl through the desktop folder, then
	/// frees the fetched list.
	/// </summary>
	public static bool IsSpecialFolder(CSIDL csIdl, nint pIdl)
	{
		var idList = IntPtr.Zero;
		Shell32.SHGetSpecialFolderLocation(IntPtr.Zero, csIdl, ref idList);
		var result = AreIDsEqual(pIdl, idList);
		FreeId(ref idList);
		return result;
	}

	public static WindowsFilesystemItem CreateDesktop(IFileManager fileManager)
	{
		var absolutePIdl = IntPtr.Zero;
		var result = Shell32.SHGetSpecialFolderLocation(IntPtr.Zero, CSIDL.DESKTOP, ref absolutePIdl);

		if (result != 0)
			Marshal.ThrowExceptionForHR(result);

		return new WindowsFilesystemItem(absolutePIdl, fileManager, null, true);
	}
	#endregion
	
	#region  Private Members
	
	/// <summary>
	/// Frees a shell-allocated ID list and zeros the caller's variable, so a second call on it does
	/// nothing.
	/// </summary>
	private static void FreeId(ref nint pIdl)
	{
		var tempIdl = pIdl;

		if (!tempIdl.Equals(IntPtr.Zero))
			Marshal.FreeCoTaskMem(tempIdl);

		pIdl = IntPtr.Zero;
	}

	/// <summary>
	/// A temporary desktop ShellFolder compares the two absolute lists; a result of 0 means equal,
	/// and the folder is disposed afterwards.
	/// </summary>
	private static bool AreIDsEqual(nint absolutePIdlX, nint absolutePIdlY)
	{
		using var shellFolder = new ShellFolder();
		return shellFolder.Api.CompareIDs(0, absolutePIdlX, absolutePIdlY) == 0;
	}
	#endregion
		
}
