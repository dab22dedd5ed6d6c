using System.Diagnostics.CodeAnalysis;

namespace OblaRo.IO
{
	/// <summary>
	/// Exists, Clear, Get and Set all address entries by the same string key.
	/// </summary>
	public interface ISecureStorageService
	{
		bool Exists(string key);
		bool Clear(string key);

		string Get(string key);
		/// <summary>
		/// TSerialize must be a class with a parameterless constructor. The serializer defaults to
		/// null.
		/// </summary>
		TSerialize GetObject<TSerialize>(string key, ISerializer? serializer = null) where TSerialize : class, ISerializable, new();

		/// <summary>The value stored under <paramref name="key"/>; false, with null, when there is none or it can't be read.</summary>
		bool TryGet(string key, [NotNullWhen(true)] out string? value);

		/// <summary>The object stored under <paramref name="key"/>; false, with null, when there is none or it can't be read.</summary>
		bool TryGetObject<TSerialize>(string key, [NotNullWhen(true)] out TSerialize? value, ISerializer? serializer = null) where TSerialize : class, ISerializable, new();

		void Set(string key, string value);
		void Set(string key, ISerializable value, ISerializer? serializer = null);
	}
}
