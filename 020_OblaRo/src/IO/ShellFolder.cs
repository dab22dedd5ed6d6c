/*
 * Wraps a shell IShellFolder COM interface for a filesystem item, created lazily on first use of
 * Api. A missing, root or desktop item gets the desktop folder. Any other item is bound through a
 * ShellFolder for its parent, which binds through its own parent in turn, so a chain up to the
 * desktop is built and kept. Disposing releases the interface if it was created and then disposes
 * that parent chain.
 */
using System.Runtime.InteropServices;
using OblaRo.Win32;
using OblaRo.Win32.Constants;

namespace OblaRo.IO;

public class ShellFolder : DisposableObject
{
	private static readonly Guid IID_IShellFolder = typeof(IShellFolder).GUID;
	private readonly Lazy<IShellFolder> _shell;

	public ShellFolder()
	{
		this.Item = null;
		_shell = new Lazy<IShellFolder>(CreateApi);
	}
	public ShellFolder(WindowsFilesystemItem item)
	{
		this.Item = item;
		_shell = new Lazy<IShellFolder>(CreateApi);
	}
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);

		if (disposing)
		{
			var shell = _shell.IsValueCreated ? _shell.Value : null;
			if (shell is not null)
				Marshal.ReleaseComObject(shell);

			this.ParentShell?.Dispose();
		}
	}
	private IShellFolder CreateApi()
	{
		if (this.Item is null || this.Item.IsRoot || WindowsFilesystemItem.IsSpecialFolder(CSIDL.DESKTOP, this.Item.IdList))
		{
			IShellFolder? shellFolder = null;
			var result = Shell32.SHGetDesktopFolder(out shellFolder);

			if (result != 0)
				Marshal.ThrowExceptionForHR(result);

			return shellFolder!;
		}

		var parent = this.Item.Parent ?? this.Item.FindParent();
		Guard.IsNotNull(parent as WindowsFilesystemItem);
		var parentItem = (WindowsFilesystemItem)parent;
		// ILFindChild gives the item's ID list relative to the parent; zero means the item does
		// not lie under that parent, which is logged and thrown.
		var childIdl = Shell32.ILFindChild(parentItem.IdList, this.Item.IdList);

		if (childIdl == IntPtr.Zero)
		{
			Log.Warning($"Failed to get {nameof(IShellFolder)} interface for item: {this}");
			throw new Exception();
		}

		this.ParentShell = parentItem.IsRoot ? new ShellFolder() : new ShellFolder(parentItem);
		var result2 = this.ParentShell.Shell.BindToObject(childIdl, IntPtr.Zero, IID_IShellFolder, out var unk);
		
		if (result2 != 0)
			Marshal.ThrowExceptionForHR(result2);

		return (IShellFolder)unk!;
	}
	private WindowsFilesystemItem? Item { get; }
	private IShellFolder Shell => _shell.Value;
	private ShellFolder? ParentShell { get; set; }	
	public IShellFolder Api => this.Shell;
}
