using OblaRo.IO;

namespace OblaRo.Services;

/// <summary>
/// The user environment library. Environments live in the user storage folder alongside the rest of the user's data. A Radiance HDR
/// file is the entire asset, so nothing needs to know more than "an HDR file" to use one.
/// </summary>
public static class ModelEnvironmentStore
{

  /// <summary>The file extension of an environment in the library.</summary>
  public const string Extension = ".hdr";

  /// <summary>The folder beneath the user storage folder where environments are kept.</summary>
  public const string FolderName = "Environments";

  public static string Folder( IPaths paths ) => Path.Combine( paths.UserStorageFolder, FolderName );

  /// <summary>
  /// Every environment in the library, as file names sorted by name. Plain file names rather than paths, so a caller can store them
  /// and resolve them back with <see cref="ResolvePath"/>.
  /// </summary>
  public static IReadOnlyList<string> List( IPaths paths )
  {
    /*---------------------------------------------------------------------------------------------------------------------*/

    var folder = Folder( paths );

    /*---------------------------------------------------------------------------------------------------------------------*/

    if( !Directory.Exists( folder ) ) return Array.Empty<string>();
    // Sorting ignores case so the list order matches how names read, not their character codes.
    return [ .. Directory.EnumerateFiles( folder ).Where( IsEnvironmentFile ).Select( Path.GetFileName )
                         .OrderBy( n => n, StringComparer.OrdinalIgnoreCase ) ];
  }

  /// <summary>The file's path inside the library when it exists there, else null.</summary>
  public static string? ResolvePath( IPaths paths, string fileName )
  {
    /*---------------------------------------------------------------------------------------------------------------------*/

    if( string.IsNullOrWhiteSpace( fileName ) || fileName != Path.GetFileName( fileName ) ) return null;
    var path = Path.Combine( Folder( paths ), fileName );
    return File.Exists( path ) ? path : null;
  }

  /// <summary>
  /// Copy an environment into the library and return the file name it is stored under. Copying rather than referencing keeps the
  /// library self-contained.
  /// </summary>
  /// <remarks>
  /// When a file of the same name is already in the library and is a byte-for-byte duplicate, the name of that copy is returned instead
  /// of storing a second one. A different file that happens to share the name gets a numbered one.
  /// </remarks>
  public static string Add( IPaths paths, string sourcePath )
  {
    /*---------------------------------------------------------------------------------------------------------------------*/

    if( !IsEnvironmentFile( sourcePath ) ) throw new ArgumentException( "A model environment is a Radiance HDR (.hdr) file.", nameof( sourcePath ) );
    var folder = Folder( paths );
    // Creates the folder on first import; this has no effect when it already exists.
    Directory.CreateDirectory( folder );

    var stem = Path.GetFileNameWithoutExtension( sourcePath );
    // The stored name always uses the lowercase extension, whatever case the source file had.
    var fileName = stem + Extension;
    var n = 2;
    while( File.Exists( Path.Combine( folder, fileName ) ) )
    {
      // Returning here means importing the same file twice yields one stored copy, and the caller
      // gets the existing name back.
      if( SameContent( sourcePath, Path.Combine( folder, fileName ) ) ) return fileName;
      // Numbering starts at 2, so "sky.hdr" becomes "sky (2).hdr", then "sky (3).hdr"; each taken
      // name is compared before being skipped.
      fileName = $"{stem} ({n}){Extension}";
      n++;
    }

    File.Copy( sourcePath, Path.Combine( folder, fileName ) );
    return fileName;
  }

  /// <summary>The name shown for an environment. The file name keeps the extension, so the label drops it.</summary>
  public static string Label( string fileName ) => Path.GetFileNameWithoutExtension( fileName );

  /// <summary>
  /// The extension check ignores case, so ".HDR" files count as environments too.
  /// </summary>
  private static bool IsEnvironmentFile( string? path ) =>
    string.Equals( Path.GetExtension( path ), Extension, StringComparison.OrdinalIgnoreCase );

  /// <summary>
  /// Byte-for-byte equality, read in blocks so a large file doesn't load whole just to be compared.
  /// </summary>
  private static bool SameContent( string a, string b )
  {
    /*---------------------------------------------------------------------------------------------------------------------*/

    var ia = new FileInfo( a );
    var ib = new FileInfo( b );
    // Different lengths settle the question without opening either file.
    if( ia.Length != ib.Length ) return false;

    using var sa = ia.OpenRead();
    using var sb = ib.OpenRead();
    var ba = new byte[ 64 * 1024 ];
    var bb = new byte[ ba.Length ];

    int read;
    while( ( read = sa.Read( ba, 0, ba.Length ) ) > 0 )
    {
      // The source may return fewer bytes per Read than the library copy, so this reads exactly as
      // many as the source gave; a short count means the library file ended early and the two
      // differ.
      if( sb.ReadAtLeast( bb.AsSpan( 0, read ), read, throwOnEndOfStream: false ) != read ) return false;
      if( !ba.AsSpan( 0, read ).SequenceEqual( bb.AsSpan( 0, read ) ) ) return false;
    }
    return true;
  }

}
