/*
 * Matches a SqliteException against a result code, comparing the full extended code or only its
 * primary low byte.
 */
using Microsoft.Data.Sqlite;

namespace OblaRo.Data;

public static class SqliteExtensions
{
	public static bool HasResultCode(this SqliteException ex, SqliteResultCode code)
	{
		var resultCode = ex.SqliteExtendedErrorCode != 0 ? ex.SqliteExtendedErrorCode : ex.SqliteErrorCode;
		return (code & (SqliteResultCode)~0xFF) != 0
			? resultCode == (int)code
			: (resultCode & 0xFF) == (int)code;
	}
}
