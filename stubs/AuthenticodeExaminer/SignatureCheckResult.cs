// Stand-in for AuthenticodeExaminer (not served here): the outcome of checking a file's signature.
namespace AuthenticodeExaminer;

public enum SignatureCheckResult
{
	Valid,

	/// <summary>The file carries no signature (or is of a kind that can't be signed).</summary>
	NoSignature,

	/// <summary>The file's contents don't match its signature.</summary>
	BadDigest,

	/// <summary>Any other failure: untrusted, revoked or expired certificate, or a bad signature.</summary>
	UnknownFailure
}
