// Stand-in for AuthenticodeExaminer (not served here): how certificate revocation is checked.
namespace AuthenticodeExaminer;

public enum RevocationChecking
{
	/// <summary>No revocation check.</summary>
	None,

	/// <summary>Check against revocation data already on this machine, without network lookups.</summary>
	Offline,

	/// <summary>Check, fetching revocation data as needed.</summary>
	Online
}
