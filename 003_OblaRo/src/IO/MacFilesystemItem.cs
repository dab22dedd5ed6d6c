/*
 * Represents one macOS file or folder for the shared filesystem-item base. The constructor
 * normalises the path and calls Refresh, so each instance holds System.IO facts taken when it was
 * built; Clone builds a new item from the path, which reads them again. The parent item is built
 * from the path on first read unless someone assigned it, and LoadContentsInternal assigns this
 * item as the parent of every child it creates. The Finder icon is fetched through
 * NSWorkspaceInterop on first read and cached once decoded.
 */
using System.Windows.Media.Imaging;

using OblaRo.Threading;

using OblaRo.Interop;

namespace OblaRo.IO;

/// <summary>
/// An item of the macOS filesystem, read through System.IO; its icon is the one Finder shows,
/// rendered by NSWorkspace.
/// </summary>
public class MacFilesystemItem : FilesystemItem<MacFilesystemItem>, IMacFilesystemItem
{
   /// <summary>
   /// Side length in pixels requested from NSWorkspace for the icon image.
   /// </summary>
   private const int IconPixelSize = 32;

   private IFilesystemItem? _parent;
   private bool _isParentResolved;
   private BitmapSource? _icon;

   public MacFilesystemItem(string path, IFileManager fileManager) : base(fileManager)
   {
      // Macros are expanded before trailing slashes are trimmed, so "/Users/a/" becomes
      // "/Users/a", while a one-character path such as "/" is kept as it is.
      path = fileManager.PreparePath(path, PathPrepareFlags.ExpandMacros);
      Path = path.Length > 1 ? path.TrimEnd('/') : path;
      Refresh();
   }

   public override IFilesystemItem Parent
   {
      get
      {
         if (!_isParentResolved)
         {
            // Marked resolved before the lookup, so a path with no directory part, for which
            // GetDirectoryName gives null, is looked up only once.
            _isParentResolved = true;
            var parentPath = System.IO.Path.GetDirectoryName(Path);
            _parent ??= parentPath is null ? null : new MacFilesystemItem(parentPath, FileManager);
         }

         return _parent!;
      }
      set
      {
         _parent = value;
         _isParentResolved = true;
      }
   }

   /// <summary>The Finder icon, or null where NSWorkspace gives none.</summary>
   public BitmapSource Icon
   {
      get
      {
         // Only a successful lookup is cached; while NSWorkspace gives no image, every read asks
         // again.
         if (_icon is null && NSWorkspaceInterop.GetIconPng(Path, IconPixelSize) is { } png)
         {
            using (png)
            {
               // OnLoad decodes the whole stream before the using block disposes it, and Freeze
               // lets the cached bitmap be used from other threads.
               var frame = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
               frame.Freeze();
               _icon = frame;
            }
         }

         return _icon!;
      }
   }

   public override IFilesystemItem Clone(bool deepCopy = false) => new MacFilesystemItem(Path, FileManager);

   protected override Task LoadContentsInternal(bool includeFolders, bool includeFiles, IExecutionStatus status)
   {
      var directory = new DirectoryInfo(Path);
      // Dot-names and hidden entries are skipped, and the include flags filter folders and files;
      // folders come before files, each group ordered by name ignoring case.
      var entries = directory.EnumerateFileSystemInfos()
         .Where(e => !e.Attributes.HasFlag(FileAttributes.Hidden) && !e.Name.StartsWith('.'))
         .Where(e => e is DirectoryInfo ? includeFolders : includeFiles)
         .OrderBy(e => e is DirectoryInfo ? 0 : 1)
         .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase);

      foreach (var entry in entries)
         AddChild(new MacFilesystemItem(entry.FullName, FileManager) { Parent = this });

      return Task.CompletedTask;
   }

   private void Refresh()
   {
      // A path that is not an existing directory is read as a file, so a missing path reports
      // Exists false and Type File and keeps no dates or size.
      FileSystemInfo info = Directory.Exists(Path) ? new DirectoryInfo(Path) : new FileInfo(Path);
      Exists = info.Exists;
      DisplayName = Path == "/" ? "/" : info.Name;
      Type = info is DirectoryInfo ? FilesystemItemType.Folder : FilesystemItemType.File;
      SortClass = info is DirectoryInfo ? 0 : 1;
      if (!info.Exists)
         return;

      CreatedDate = info.CreationTime;
      ModifiedDate = info.LastWriteTime;
      if (info is FileInfo file)
      {
         ByteLength = file.Length;
         TypeDescription = file.Extension.TrimStart('.').ToUpperInvariant();
      }
      else
      {
         TypeDescription = "Folder";
         // Every folder reports HasSubfolder without looking at its contents.
         HasSubfolder = true;
      }
   }
}
