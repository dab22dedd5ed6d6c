/*
 * Provides file helpers for license storage: hashing a file's contents, copying a license file and
 * writing text to a license path. Copy and write failures caused by access denial under the
 * machine storage folder return false instead of throwing. The license provider uses the same
 * prefix check to decide which deletion failures it tolerates.
 */
using System;
using System.Security.Cryptography;
using OblaRo.IO;

namespace OblaRo.Licensing;

public static class FileLicenseHelper
{
	/// <summary>
	/// Reads the whole file and returns its SHA-256 digest as an uppercase hex string, so two files
	/// compare equal only if their bytes match.
	/// </summary>
	public static string ComputeFileHash ( string path )
	{
		return Convert.ToHexString ( SHA256.HashData ( System.IO.File.ReadAllBytes ( path ) ) );
	}

	public static bool CopyFileTo ( this IFileLicense source, string destination, IPaths paths )
	{
		return CopyFile ( source.LicenseFilePath, destination, paths );
	}

	/// <summary>
	/// Folder paths and a missing source throw before any I/O. Any IOException returns false.
	/// UnauthorizedAccessException returns false only when the destination is under machine
	/// storage; otherwise it propagates.
	/// </summary>
	public static bool CopyFile ( string source, string destination, IPaths paths )
	{
		if ( System.IO.Directory.Exists ( source ) )
			throw new InvalidOperationException ( "Source path must not be a folder." );
		if ( System.IO.Directory.Exists ( destination ) )
			throw new InvalidOperationException ( "Destination path must not be a folder." );
		if ( !System.IO.File.Exists ( source ) )
			throw new InvalidOperationException ( "Source path does not exist." );

		try
		{
			// Creates the destination folder first, since File.Copy does not create missing
			// directories.
			System.IO.Directory.CreateDirectory ( System.IO.Path.GetDirectoryName ( destination )! );
			System.IO.File.Copy ( source, destination, overwrite: true );
			return true;
		}
		catch (System.IO.IOException )
		{
		}
		catch ( UnauthorizedAccessException ) when ( IsInMachineStorage ( destination, paths ) )
		{
		}

		return false;
	}

	public static bool WriteFileContents ( this IFileLicense license, string contents, IPaths paths )
	{
		return WriteFileContents ( license.LicenseFilePath, contents, paths );
	}

	/// <summary>
	/// Unlike CopyFile, an IOException here is not caught and reaches the caller.
	/// </summary>
	public static bool WriteFileContents ( string destinationPath, string contents, IPaths paths )
	{
		if ( System.IO.Directory.Exists ( destinationPath ) )
			throw new InvalidOperationException ( "Path must not be a folder." );

		try
		{
			System.IO.Directory.CreateDirectory ( System.IO.Path.GetDirectoryName ( destinationPath )! );
			System.IO.File.WriteAllText ( destinationPath, contents );
			return true;
		}
		catch ( UnauthorizedAccessException ) when ( IsInMachineStorage ( destinationPath, paths ) )
		{
			return false;
		}
	}

	/// <summary>
	/// Case-insensitive prefix test, so "C:\ProgramData\X\lic" matches a storage folder of
	/// "c:\programdata\x".
	/// </summary>
	public static bool IsInMachineStorage ( string path, IPaths paths )
	{
		return path.StartsWith( paths.MachineStorageFolder, StringComparison.OrdinalIgnoreCase );
	}
}
