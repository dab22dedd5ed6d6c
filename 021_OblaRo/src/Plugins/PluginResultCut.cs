using System.Text;
using System.Text.Json;

namespace OblaRo.Plugins
{
	/// <summary>
	/// Caps a tool result before it is handed to a model, and appends a marker that tells the model
	/// the result was cut and what to do instead.
	/// </summary>
	/// <remarks>
	/// Pure: a string in, a string out.
	/// </remarks>
	public static class PluginResultCut
	{
		/// <summary>The prefix of the marker appended to a cut result.</summary>
		public const string Marker = "… (CUT:";

		/// <summary>The result text, cut at <paramref name="limit"/> chars with the marker appended when
		/// it exceeds the limit; unchanged otherwise.</summary>
		/// <remarks>
		/// A JSON array result is cut into whole items (see <see cref="TryCutArray"/>); anything else gets
		/// the raw text prefix with the marker.
		/// </remarks>
		public static string Apply(string text, int limit, out bool isCut)
		{
			isCut = false;
			if (text.Length <= limit)
				return text;
			isCut = true;

			// An empty text is never longer than a non-negative limit, so the length checks only
			// guard a negative limit.
			if (text.Length > 0 && text[0] == '[' && TryCutArray(text, limit, out var cutArray))
				return cutArray;

			// Cutting at a raw character offset may split a JSON value or a surrogate pair; the
			// marker tells the model the text is partial.
			var shape = text.Length > 0 && text[0] == '{' ? "object" : "result";
			return text.Substring(0, limit)
				+ "… (CUT: the " + shape + " was cut at " + Kilobytes(limit) + "; select fewer fields or"
					+ " records, or write the whole result to a file with oblaro.output.saveText and"
					+ " return the path)";
		}

		/// <summary>Re-serializes a JSON array as whole items: items are taken in order until the next
		/// one would overflow the limit, then the array is closed and the marker appended after it,
		/// with the count of items shown. Returns false for malformed input; the caller falls back to
		/// the raw prefix cut.</summary>
		private static bool TryCutArray(string json, int limit, out string result)
		{
			result = "";
			try
			{
				using var document = JsonDocument.Parse(json);
				if (document.RootElement.ValueKind != JsonValueKind.Array)
					return false;

				var total = document.RootElement.GetArrayLength();
				var kept = new StringBuilder("[");
				var keptCount = 0;
				foreach (var item in document.RootElement.EnumerateArray())
				{
					// With limit 20, after "[1,2" (length 4) an item of 15 chars needs 4+15+2=21
					// and stops the loop; later smaller items are dropped too, keeping order.
					var raw = item.GetRawText();
					//	Leaves room for a separator and the closing ']'; everything before the first
					//	item that doesn't fit survives.
					if (kept.Length + raw.Length + 2 > limit)
						break;
					if (keptCount > 0)
						kept.Append(',');
					kept.Append(raw);
					keptCount++;
				}

				// The marker follows the closing bracket, so the result exceeds the limit by the
				// marker's length.
				kept.Append(']');
				kept.Append(Marker)
					.Append(' ').Append(keptCount.ToString(System.Globalization.CultureInfo.InvariantCulture))
					.Append(" of ").Append(total.ToString(System.Globalization.CultureInfo.InvariantCulture))
					.Append(" items shown; use limit and offset, select fewer fields, or write the whole result to a file with oblaro.output.saveText and return the path)");
				result = kept.ToString();
				return true;
			}
			catch (JsonException)
			{
				return false;
			}
		}

		/// <summary>The limit as the whole KB count the marker shows ("24 KB" for 24,576).</summary>
		private static string Kilobytes(int characters)
		{
			// Integer division rounds down: a limit of 1,000 shows as "0 KB".
			return (characters / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB";
		}
	}
}
