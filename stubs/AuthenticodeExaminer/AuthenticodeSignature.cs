// Stand-in for AuthenticodeExaminer (not served here): one signature of a file.
using System.Security.Cryptography.X509Certificates;

namespace AuthenticodeExaminer;

public sealed class AuthenticodeSignature
{
	internal AuthenticodeSignature(X509Certificate2? signingCertificate) => SigningCertificate = signingCertificate;

	public X509Certificate2? SigningCertificate { get; }
}
