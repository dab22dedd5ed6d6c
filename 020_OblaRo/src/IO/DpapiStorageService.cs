/*
 * Encrypts and decrypts the bytes that the base secure storage service persists, using Windows
 * DPAPI tied to the current Windows user account.
 */
using System.Security.Cryptography;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.IO;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ISecureStorageService))]
public class DpapiStorageService : SecureStorageService
{
	private byte[] Entropy { get; } = [0x00, 0x00, 0x00, 0x00];

	public DpapiStorageService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext)
		: base(dataContext, oblaRoContext)
	{
	}

	/// <summary>
	/// Unprotect expects data produced by Protect with the same entropy bytes under the same user,
	/// and throws a CryptographicException otherwise.
	/// </summary>
	protected override byte[] Decrypt(byte[] bytes) => ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);

	protected override byte[] Encrypt(byte[] bytes) => ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
}
