/*
 * Carries the inputs for one license activation and normalises them on construction. It trims the
 * key and password, uppercases the password for online activation and turns null code arrays into
 * empty ones. Static factories build the set of values each activation method uses and leave the
 * rest null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace OblaRo.Licensing;

public readonly struct LicenseActivationParameters : ILicenseActivationParameters
{
	public LicenseActivationParameters ( LicenseActivationMethod method, string? name, string? key, string? password,
		string[]? offlineRequestCodes, string[]? offlineResponseCodes, string? licenseFilePath )
	{
		this.Method = LicenseActivationMethod.None;
		this.Method = method;
		this.Name = name;
		// Trimming happens here, so every factory gets the same normalisation.
		this.LicenseKey = key?.Trim();
		this.Password = password?.Trim();

		// For online activation the trimmed password is also uppercased, for example " ab-12 "
		// becomes "AB-12".
		if ( method == LicenseActivationMethod.SoloOnline )
		{
			this.Password = this.Password?.ToUpperInvariant();
		}

		// Null arrays become empty ones, so callers can read Count without null checks.
		this.OfflineRequestCodes = offlineRequestCodes ?? Array.Empty<string>();
		this.OfflineResponseCodes = offlineResponseCodes ?? Array.Empty<string>();
		this.LicenseFilePath = licenseFilePath;
	}

	/// <summary>
	/// Sets only the method; every other input is null or empty.
	/// </summary>
	public static LicenseActivationParameters Emergency()
	{
		return new LicenseActivationParameters ( LicenseActivationMethod.Emergency, null, null, null, null, null, null );
	}

	public static LicenseActivationParameters Online ( string key, string password )
	{
		return new LicenseActivationParameters ( LicenseActivationMethod.SoloOnline, null, key, password, null, null, null );
	}

	public static LicenseActivationParameters Phone ( string key, string password, string[] offlineRequestCodes, string[] offlineResponseCodes )
	{
		return new LicenseActivationParameters ( LicenseActivationMethod.SoloOfflineCodes, null, key, password, offlineRequestCodes, offlineResponseCodes, null );
	}

	/// <summary>
	/// Sets only the method and the license file path; key and password stay null.
	/// </summary>
	public static LicenseActivationParameters OcLicFile ( string path )
	{
		return new LicenseActivationParameters ( LicenseActivationMethod.OcLicFile, null, null, null, null, null, path );
	}

	public LicenseActivationMethod Method { get; }
	public string? Name { get; }
	public string? LicenseKey { get; }
	public string? Password { get; }
	public IReadOnlyList<string> OfflineRequestCodes { get; }
	public IReadOnlyList<string> OfflineResponseCodes { get; }
	public string? LicenseFilePath { get; }
}
