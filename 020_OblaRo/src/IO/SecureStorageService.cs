/*
 * Stores string values per key as encrypted files. Objects are serialized to a UTF-8 string first
 * and read back through the same path. The subclass supplies Encrypt and Decrypt, so the bytes on
 * disk depend on it.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.IO;

/// <summary>
/// Keeps each value in its own file of the user's storage folder, encrypted by the platform's
/// <see cref="Encrypt"/> and <see cref="Decrypt"/>. Objects are written with the data serializer.
/// </summary>
public abstract class SecureStorageService : ISecureStorageService
{
	protected SecureStorageService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext)
	{
		DataContext = dataContext;
		OblaRoContext = oblaRoContext;
	}

	protected IDataContext DataContext { get; }

	protected Lazy<IOblaRoContext> OblaRoContext { get; }

	protected abstract byte[] Encrypt(byte[] bytes);

	protected abstract byte[] Decrypt(byte[] bytes);

	/// <summary>The file of a key: the hex SHA-256 of the key, so any key makes a valid file name.</summary>
	protected virtual string GetPath(string key)
		=> Path.Combine(DataContext.FileManager.Paths.UserStorageFolder, "Secure",
			Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".bin");

	public bool Exists(string key) => File.Exists(GetPath(key));

	public bool Clear(string key)
	{
		var path = GetPath(key);
		// A missing file returns false and does not throw.
		if (!File.Exists(path))
			return false;

		File.Delete(path);
		return true;
	}

	/// <summary>
	/// Throws when the key has no file or the bytes fail to decrypt. TryGet catches both cases.
	/// </summary>
	public string Get(string key) => Encoding.UTF8.GetString(Decrypt(File.ReadAllBytes(GetPath(key))));

	public TSerialize GetObject<TSerialize>(string key, ISerializer? serializer = null) where TSerialize : class, ISerializable, new()
	{
		var value = (serializer ?? DataContext.DataSerializer).Deserialize(Get(key));
		// A value that cannot be made into TSerialize throws instead of returning null.
		if (value.TryCreateInstanceAs(typeof(TSerialize), out var obj) && obj is TSerialize result)
			return result;

		throw new InvalidDataException($"The stored value of '{key}' is not a {typeof(TSerialize).Name}.");
	}

	public bool TryGet(string key, [NotNullWhen(true)] out string? value)
	{
		try
		{
			// A missing key, a failed decryption or a failed read all give false with a null
			// value.
			value = Exists(key) ? Get(key) : null;
		}
		catch (Exception)
		{
			value = null;
		}

		return value != null;
	}

	public bool TryGetObject<TSerialize>(string key, [NotNullWhen(true)] out TSerialize? value, ISerializer? serializer = null) where TSerialize : class, ISerializable, new()
	{
		try
		{
			// Deserialization and type failures are caught here as well.
			value = Exists(key) ? GetObject<TSerialize>(key, serializer) : null;
		}
		catch (Exception)
		{
			value = null;
		}

		return value != null;
	}

	public void Set(string key, string value)
	{
		var path = GetPath(key);
		// The Secure folder is created on first write.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllBytes(path, Encrypt(Encoding.UTF8.GetBytes(value)));
	}

	public void Set(string key, ISerializable value, ISerializer? serializer = null)
	{
		using var stream = new MemoryStream();
		(serializer ?? DataContext.DataSerializer).Serialize(new DataValue(value.ToDataObject()), stream);
		// The serialized bytes are turned into a string so they take the same encrypted path as
		// plain strings.
		Set(key, Encoding.UTF8.GetString(stream.ToArray()));
	}
}
