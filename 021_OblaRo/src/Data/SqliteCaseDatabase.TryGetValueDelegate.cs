using System.Data;

namespace OblaRo.Data
{
	/// <summary>
	/// Provides a Sqlite-specific implementation of <see cref="ICaseDatabase"/>
	/// </summary>
	public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
	{
		/// <summary>
		/// Attempts to read a value of type <typeparamref name="T"/> from a data record.
		/// </summary>
		/// <param name="record">The data record to read from.</param>
		/// <param name="value">The value read from the record.</param>
		/// <returns><c>true</c> if a value was read; <c>false</c> otherwise.</returns>
		protected delegate bool TryGetValueDelegate<T>(IDataRecord record, out T value);
	}
}
