/*
 * Hashes a string's UTF-8 bytes with SHA-256 (32-byte result) or MD5 (16-byte result), creating
 * and disposing a hasher on each call.
 */
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.Utils;

public static class CryptoHelper
{
	public static byte[] Hash_SHA256(string value)
	{
		using SHA256 sha256 = SHA256.Create();
		byte[] data = Encoding.UTF8.GetBytes(value);
		return sha256.ComputeHash(data);
	}

	public static byte[] Hash_MD5(string value)
	{
		using MD5 md5 = MD5.Create();
		byte[] data = Encoding.UTF8.GetBytes(value);
		return md5.ComputeHash(data);
	}
}
