/*
 * Provides a base for license providers whose licenses live in files, one copy per license folder:
 * the user folder, plus the machine folder on Windows. Loading goes through TryLoadLicense, which
 * skips files listed in a JSON blacklist kept beside the user copy. Deactivation deletes every
 * copy, and any copy that cannot be deleted is blacklisted by its content hash. It stays hidden
 * until its bytes change. Subclasses supply the file name, how a license object is built from a
 * path, and how it is validated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using OblaRo.Models;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Extensions;

namespace OblaRo.Licensing;

using JsonSerializer = System.Text.Json.JsonSerializer;

public abstract class FileLicenseProvider<TLicense> : LicenseProvider where TLicense : class, IFileLicense
{
	#region Constructors

	protected FileLicenseProvider ( ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService )
		: base( systemInfo, licenseService )
	{
		var userPath = paths.UserStorageFolder;
		var machinePath = paths.MachineStorageFolder;

		// For this SKU both storage roots are replaced by folders under the roaming and common
		// application data folders, so the licence folders move with them.
		if ( Globals.Sku.Code == SkuCode.MediaPortal )
		{
			// Use AppData paths for MediaPortal.
			var companyFolderName = "OblaRo";
			userPath = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ),
				Properties.Resources.Path_StorageFolderPath, companyFolderName );
			machinePath = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ),
				Properties.Resources.Path_StorageFolderPath, companyFolderName );
		}

		var paths2 = new List<string>();
		// The user folder always comes first, so on equal write times GetLatestLicense prefers the
		// user copy.
		paths2.Add( System.IO.Path.Combine( userPath, Properties.Resources.Path_LicenseFolderName ).AsSpan().ToString() );

		// Add machine storage path on Windows.
		if ( Globals.Platform.Target.IsWindows )
		{
			paths2.Add ( System.IO.Path.Combine( machinePath,
				Properties.Resources.Path_LicenseFolderName ) );
		}

		HasLocalLicenseManagement = false;
		LicenseFolderPaths = OblaRo.Collections.ReadOnlyArray.AsReadOnlyArray( paths2 );
		Paths = paths;

		var blacklistFileName = "deactivations";
		// Built from Paths.UserStorageFolder rather than the SKU-adjusted userPath, so the
		// blacklist location does not change with the SKU.
		BlacklistPath = System.IO.Path.Combine( Paths.UserStorageFolder,
			Properties.Resources.Path_LicenseFolderName, blacklistFileName );
	}

	#endregion

	#region Methods

	public sealed override LicenseStatus ValidateLicense ( bool extendedValidation )
	{
		return ValidateLicenseInternal( this.GetLatestLicense(), extendedValidation );
	}

	/// <summary>
	/// Returns display rows for a status from this provider; a status from any other provider
	/// throws. An inactive status yields only the caption row, with isExpired set to false.
	/// </summary>
	public override Dictionary<string, string> GetLicenseInfo ( LicenseStatus status, out bool isExpired )
	{
		if ( status.Provider != this )
			throw new ArgumentException ( "Provider mismatch." );

		var info = new Dictionary<string, string>();

		if ( !status.IsActive() )
		{
			info.Add ( KeyCaption, "Not Licensed." );
			isExpired = false;
			return info;
		}

		var customer = status.Customer;

		if ( customer != null && Globals.HasFeature_Licensing_ShowLicensee )
		{
			info.Add ( "Licensed to", customer.DisplayName );
		}

		info.Add ( KeyCaption, status.LicenseKeyMasked ?? string.Empty );

		// The "Expires" row is added only when a friendly date is available; isExpired comes from
		// this call either way.
		if ( status.TryGetExpirationDateFriendly ( out var expirationDate, out var dateTime, out isExpired ) )
		{
			info.Add ( "Expires", expirationDate );
		}

		info.Add ( "Subscription", status.LicenseType ?? string.Empty );
		info.Add ( "Installation ID", status.InstallationId ?? string.Empty );
		return info;
	}

	#endregion

	#region Methods (Protected)

	/// <summary>
	/// Returns false for an empty path, a missing file, a blacklisted file or a file whose LoadFile
	/// fails; license is non-null only when true is returned.
	/// </summary>
	protected bool TryLoadLicense ( string path, out TLicense? license )
	{
		license = null;

		if ( string.IsNullOrEmpty ( path ) || !System.IO.File.Exists ( path ) )
			return false;

		if ( IsBlacklisted ( path ) )
			return false;

		var entry = CreateLicense ( path );

		if ( !entry.LoadFile() )
			return false;

		license = entry;
		return true;
	}

	/// <summary>
	/// Picks the loaded license whose file was written most recently, then loads that path again
	/// through TryLoadLicense. If nothing loads, the null path makes TryLoadLicense return false
	/// and the method returns null.
	/// </summary>
	protected TLicense? GetLatestLicense()
	{
		var allLicenses = this.GetAllLicenses();
		var maxModified = DateTime.MinValue;
		TLicense? license = null;

		foreach ( var item in allLicenses )
		{
			if ( System.IO.File.Exists ( item.LicenseFilePath ) )
			{
				var fileDate = System.IO.File.GetLastWriteTime ( item.LicenseFilePath );

				// Strictly greater, so on a tie the earlier folder in the list wins.
				if ( fileDate > maxModified )
				{
					maxModified = fileDate;
					license = item;
				}
			}
		}

		if ( !this.TryLoadLicense ( license?.LicenseFilePath, out var result ) )
		{
			return null;
		}

		return result;
	}

	protected IReadOnlyList<TLicense> GetAllLicenses()
	{
		var licenses = new List<TLicense>();

		foreach ( var path in this.LicenseFilePaths )
		{
			if ( this.TryLoadLicense ( path, out var license ) )
				licenses.Add ( license );
		}

		return licenses;
	}

	/// <summary>
	/// Copies the source file over every other license path; paths are compared as exact strings,
	/// and failed copies are ignored.
	/// </summary>
	protected void SyncLicenseFiles ( TLicense source )
	{
		var sourcePath = source.LicenseFilePath;

		var paths = this.LicenseFilePaths.Where ( p => p != sourcePath ).ToArray();

		foreach ( var path in paths )
		{
			FileLicenseHelper.CopyFileTo ( source, path, this.Paths );
		}
	}

	/// <summary>
	/// Deletes the file at every license path. Copies that fail with an IOException, or with access
	/// denied under machine storage, are blacklisted so they no longer load. Any other access
	/// denial propagates, and then nothing is blacklisted.
	/// </summary>
	protected void DeleteLicenseFiles()
	{
		var blacklistedPaths = new List<string>();

		foreach ( var licensePath in this.LicenseFilePaths )
		{
			try
			{
				// Should not happen, but safeguard:
				if ( System.IO.Directory.Exists ( licensePath ) )
					throw new InvalidOperationException ( "Path must not be a folder." );

				if ( System.IO.File.Exists ( licensePath ) )
				{
					System.IO.File.Delete ( licensePath );
				}
			}
			catch ( System.IO.IOException )
			{
				blacklistedPaths.Add ( licensePath );
			}
			catch ( UnauthorizedAccessException ) when ( FileLicenseHelper.IsInMachineStorage ( licensePath, Paths ) )
			{
				blacklistedPaths.Add ( licensePath );
			}
		}

		AddToBlacklist ( blacklistedPaths );
	}

	/// <summary>
	/// An empty list returns without reading or writing the blacklist file. Paths whose file is
	/// gone, or whose hash cannot be computed, are skipped.
	/// </summary>
	protected void AddToBlacklist ( IReadOnlyList<string> paths )
	{
		if ( paths.Count == 0 )
			return;

		var blacklist = LoadBlacklist();

		foreach ( var path in paths )
		{
			if ( System.IO.File.Exists ( path ) )
			{
				try
				{
					var hash = FileLicenseHelper.ComputeFileHash ( path );
					blacklist.Entries.Add ( new BlacklistEntry ( path, hash, DateTimeOffset.Now ) );
				}
				catch { }
			}
		}

		SaveBlacklist ( blacklist );
	}

	/// <summary>
	/// Matches entries by exact path, then compares the file's current hash, so rewriting the file
	/// with new content lifts the block. A hash failure counts as not blacklisted.
	/// </summary>
	protected bool IsBlacklisted ( string path )
	{
		var blacklist = LoadBlacklist();
		var matching = blacklist.Entries.Where ( e => e.Path == path ).ToList();

		if ( matching.Count == 0 )
			return false;

		try
		{
			var hash = FileLicenseHelper.ComputeFileHash ( path );
			return matching.Any ( e => e.Hash == hash );
		}
		catch { }

		return false;
	}

	/// <summary>
	/// A missing or unreadable file, or JSON that deserializes to null, gives an empty blacklist.
	/// </summary>
	private Blacklist LoadBlacklist()
	{
		Blacklist? blacklist = null;

		if ( System.IO.File.Exists ( BlacklistPath ) )
		{
			try
			{
				blacklist = JsonSerializer.Deserialize<Blacklist> ( System.IO.File.ReadAllText ( BlacklistPath ) );
			}
			catch { }
		}

		if ( blacklist == null )
			blacklist = new Blacklist();

		return blacklist;
	}

	private void SaveBlacklist ( Blacklist blacklist )
	{
		// Groups entries by path and hash joined into one string and keeps, for each duplicated
		// group, the entry with the earliest AddedAt. For example, two entries for the same file
		// added at 10:00 and 10:05 leave only the 10:00 one.
		var grouped = blacklist.Entries
			.GroupBy ( e => e.Path + e.Hash )
			.Where ( g => g.Count() > 1 )
			.Select ( g => g.OrderBy ( e => e.AddedAt ).First() )
			.ToList();

		if ( grouped.Count > 0 )
		{
			// Remove dupes.
			foreach ( var entry in grouped )
			{
				// All entries of the group are passed to RemoveEach, and the kept entry is added
				// back at the end of the list.
				var itemsToRemove = blacklist.Entries.Where ( p => p.Path == entry.Path && p.Hash == entry.Hash ).ToList();
				blacklist.Entries.RemoveEach ( itemsToRemove, false );
				blacklist.Entries.Add ( entry );
			}
		}

		var json = JsonSerializer.Serialize ( blacklist );

		if ( System.IO.File.Exists ( BlacklistPath ) )
		{
			System.IO.File.Delete ( BlacklistPath );
		}

		System.IO.File.WriteAllText ( BlacklistPath, json );
	}

	protected abstract LicenseStatus ValidateLicenseInternal ( TLicense license, bool extendedValidation );
	protected abstract TLicense CreateLicense ( string path );

	#endregion

	#region Properties (Private)

	private string BlacklistPath { get; }

	#endregion

	#region Properties (Public)

	public OblaRo.Collections.IReadOnlyArray<string> LicenseFolderPaths { get; }

	/// <summary>
	/// Recomputed on every access by joining each folder with LicenseFilename, one file path per
	/// folder in the same order.
	/// </summary>
	public OblaRo.Collections.IReadOnlyArray<string> LicenseFilePaths =>
		OblaRo.Collections.ReadOnlyArray.SelectToReadOnly ( this.LicenseFolderPaths, p => System.IO.Path.Combine ( p, this.LicenseFilename ) );

	public IPaths Paths { get; }

	#endregion

	#region Properties (Abstract)

	protected abstract string LicenseFilename { get; }

	#endregion
}
