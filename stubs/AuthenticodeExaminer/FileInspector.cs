// Stand-in for AuthenticodeExaminer (not served here): checks the Authenticode signature of a file.
// On Windows the check is WinVerifyTrust's (generic verify action, no UI) and the signer's
// certificate is read from the file; elsewhere no file counts as signed.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AuthenticodeExaminer;

public sealed class FileInspector
{
	private const int TrustENoSignature = unchecked((int)0x800B0100);
	private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
	private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
	private const int TrustEBadDigest = unchecked((int)0x80096010);

	private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

	private readonly string _path;

	public FileInspector(string filePath) => _path = filePath;

	public SignatureCheckResult Validate(RevocationChecking revocationChecking = RevocationChecking.Offline)
	{
		if (!OperatingSystem.IsWindows())
			return SignatureCheckResult.NoSignature;

		return VerifyTrust(revocationChecking) switch
		{
			0 => SignatureCheckResult.Valid,
			TrustENoSignature or TrustESubjectFormUnknown or TrustEProviderUnknown => SignatureCheckResult.NoSignature,
			TrustEBadDigest => SignatureCheckResult.BadDigest,
			_ => SignatureCheckResult.UnknownFailure
		};
	}

	/// <summary>The signatures of the file: the signer's, or none when the file isn't signed.</summary>
	public IEnumerable<AuthenticodeSignature> GetSignatures()
	{
		if (!OperatingSystem.IsWindows())
			return [];

		try
		{
			// At most one signature, built from the certificate that CreateFromSignedFile reads,
			// is returned here. Nested signatures in the file are never listed, unlike
			// AuthenticodeExaminer, which enumerates them as well.
			using var certificate = X509Certificate.CreateFromSignedFile(_path);
			return [new AuthenticodeSignature(new X509Certificate2(certificate))];
		}
		catch (CryptographicException)
		{
			return [];
		}
	}

	private unsafe int VerifyTrust(RevocationChecking revocationChecking)
	{
		fixed (char* path = _path)
		{
			var file = new WinTrustFileInfo { cbStruct = (uint)sizeof(WinTrustFileInfo), pcwszFilePath = path };
			var data = new WinTrustData
			{
				cbStruct = (uint)sizeof(WinTrustData),
				dwUIChoice = 2, // WTD_UI_NONE
				dwUnionChoice = 1, // WTD_CHOICE_FILE
				pFile = &file,
				dwStateAction = 1, // WTD_STATEACTION_VERIFY
				fdwRevocationChecks = revocationChecking == RevocationChecking.None ? 0u : 1u, // WTD_REVOKE_NONE / WHOLECHAIN
				dwProvFlags = revocationChecking switch
				{
					RevocationChecking.None => 0x10u, // WTD_REVOCATION_CHECK_NONE
					RevocationChecking.Offline => 0x40u | 0x1000u, // WTD_REVOCATION_CHECK_CHAIN | WTD_CACHE_ONLY_URL_RETRIEVAL
					_ => 0x40u
				}
			};

			var action = GenericVerifyV2;
			var result = WinVerifyTrust(-1, &action, &data);

			data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
			WinVerifyTrust(-1, &action, &data);
			return result;
		}
	}

	[DllImport("wintrust.dll", ExactSpelling = true)]
	private static extern unsafe int WinVerifyTrust(nint hwnd, Guid* pgActionID, WinTrustData* pWVTData);

	[StructLayout(LayoutKind.Sequential)]
	private unsafe struct WinTrustFileInfo
	{
		public uint cbStruct;
		public char* pcwszFilePath;
		public nint hFile;
		public Guid* pgKnownSubject;
	}

	[StructLayout(LayoutKind.Sequential)]
	private unsafe struct WinTrustData
	{
		public uint cbStruct;
		public nint pPolicyCallbackData;
		public nint pSIPClientData;
		public uint dwUIChoice;
		public uint fdwRevocationChecks;
		public uint dwUnionChoice;
		public WinTrustFileInfo* pFile;
		public uint dwStateAction;
		public nint hWVTStateData;
		public nint pwszURLReference;
		public uint dwProvFlags;
		public uint dwUIContext;
		public nint pSignatureSettings;
	}
}
