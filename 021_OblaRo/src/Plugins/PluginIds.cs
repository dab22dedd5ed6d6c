using System.Text;

namespace OblaRo.Plugins
{
	/// <summary>
	/// Extension ids made from names, in the form a manifest accepts: lowercase ASCII letters,
	/// digits, '.' and '-'.
	/// </summary>
	public static class PluginIds
	{
		/// <summary>
		/// "Custom Transcript Report" gives "custom-transcript-report": letters are lowercased, every
		/// run of other characters becomes one '-', and no '-' leads or trails.
		/// </summary>
		public static string FromName(string? name)
		{
			var id = new StringBuilder();
			foreach (char c in (name ?? string.Empty).ToLowerInvariant())
			{
				if (char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '.')
					id.Append(c);
				else if (id.Length > 0 && id[^1] != '-')
					id.Append('-');
			}
			return id.ToString().Trim('-');
		}
	}
}
