/*
 * Turns the JSON text of a support search index into immutable records. Input is rejected when its
 * root is not an object or its numeric format is not the supported one. Parse walks the articles
 * array and hands each entry to small helpers that read typed properties. Those helpers treat a
 * missing or wrongly typed value as null or empty rather than as an error. Malformed entries are
 * skipped, so the result holds only articles, headings and sections that carry their required
 * text.
 */
using System.Linq;
using System.Text.Json;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// Parses support/search-index.json.
/// </summary>
internal static class SupportSearchIndex
{
	public const string Path = "/support/search-index.json";
	public const int SupportedFormat = 1;

	public static SupportSearchIndexDocument Parse(string json)
	{
		// The document is disposed when Parse returns, so each value is read into strings and
		// records before then.
		using var doc = JsonDocument.Parse(json);
		JsonElement root = doc.RootElement;
		if (root.ValueKind != JsonValueKind.Object)
			throw new System.IO.InvalidDataException("Support search index is not a JSON object.");

		// A missing, non-numeric or non-integer format becomes 0 and fails the check. For example,
		// "format": "1" as a string is rejected just like "format": 2.
		int format = GetInt(root, "format") ?? 0;
		if (format != SupportedFormat)
			throw new System.IO.InvalidDataException(
				$"Unsupported support search index format {format} (this build reads format {SupportedFormat}).");

		var articles = new List<SupportSearchArticle>();
		// A missing or non-array articles property yields a document with no articles instead of
		// an error.
		if (root.TryGetProperty("articles", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement item in list.EnumerateArray())
			{
				if (item.ValueKind != JsonValueKind.Object)
					continue;
				string? articleId = GetString(item, "article_id");
				string? url = GetString(item, "url");
				string? title = GetString(item, "title");
				// An article needs non-blank id, url and title to be kept; otherwise it is
				// silently dropped.
				if (string.IsNullOrWhiteSpace(articleId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(title))
					continue;

				articles.Add(new SupportSearchArticle(
					articleId,
					url,
					title,
					GetString(item, "section"),
					GetString(item, "section_id"),
					GetString(item, "summary"),
					GetStrings(item, "questions"),
					GetStrings(item, "keywords"),
					GetHeadings(item),
					GetSections(item)));
			}
		}

		// The top-level metadata fields are optional and come back null when absent or not
		// strings.
		return new SupportSearchIndexDocument(
			format,
			GetString(root, "generated"),
			GetString(root, "build"),
			GetString(root, "site"),
			articles);
	}

	// The headings and sections that make up an article's content; empty when the
	// index does not carry them.
	private static IReadOnlyList<SupportSearchHeading> GetHeadings(JsonElement article)
	{
		var headings = new List<SupportSearchHeading>();
		// Returns an empty list when headings are missing or not an array.
		if (!article.TryGetProperty("headings", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
			return headings;

		foreach (JsonElement item in list.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object)
				continue;
			string? id = GetString(item, "id");
			string? text = GetString(item, "text");
			// A heading needs a non-empty id and non-blank text. Its level falls back to 2 when it
			// is missing or not a 32-bit integer.
			if (string.IsNullOrEmpty(id) || string.IsNullOrWhiteSpace(text))
				continue;
			headings.Add(new SupportSearchHeading(GetInt(item, "level") ?? 2, id, text));
		}
		return headings;
	}

	private static IReadOnlyList<SupportSearchSection> GetSections(JsonElement article)
	{
		var sections = new List<SupportSearchSection>();
		if (!article.TryGetProperty("sections", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
			return sections;

		foreach (JsonElement item in list.EnumerateArray())
		{
			if (item.ValueKind != JsonValueKind.Object)
				continue;
			string? text = GetString(item, "text");
			// The section id may be null, but text must be non-blank.
			if (!string.IsNullOrWhiteSpace(text))
				sections.Add(new SupportSearchSection(GetString(item, "id"), text));
		}
		return sections;
	}

	private static IReadOnlyList<string> GetStrings(JsonElement element, string property)
	{
		// Accepts either a single string or an array, so "keywords": "crop" gives one entry.
		if (!element.TryGetProperty(property, out JsonElement value))
			return Array.Empty<string>();
		if (value.ValueKind == JsonValueKind.String)
		{
			string? single = value.GetString();
			// A lone string is kept as given, without trimming.
			return string.IsNullOrEmpty(single) ? Array.Empty<string>() : new[] { single! };
		}
		if (value.ValueKind != JsonValueKind.Array)
			return Array.Empty<string>();
		// Array entries that are not strings are skipped, the rest are trimmed, and entries left
		// empty are dropped.
		return
			value.EnumerateArray()
				.Where(v => v.ValueKind == JsonValueKind.String)
				.Select(v => v.GetString()!.Trim())
				.Where(s => s.Length > 0)
				.ToList();
	}

	private static string? GetString(JsonElement element, string property)
	{
		if (!element.TryGetProperty(property, out JsonElement value) || value.ValueKind != JsonValueKind.String)
			return null;
		return value.GetString();
	}

	private static int? GetInt(JsonElement element, string property)
	{
		if (!element.TryGetProperty(property, out JsonElement value) || value.ValueKind != JsonValueKind.Number)
			return null;
		// Fractions or values outside the int range, such as 1.5, give null rather than throwing.
		return value.TryGetInt32(out int number) ? number : null;
	}
}

internal sealed record SupportSearchIndexDocument(
	int Format,
	string? Generated,
	string? Build,
	string? Site,
	IReadOnlyList<SupportSearchArticle> Articles);

internal sealed record SupportSearchArticle(
	string ArticleId,
	string Url,
	string Title,
	string? Section,
	string? SectionId,
	string? Summary,
	IReadOnlyList<string> Questions,
	IReadOnlyList<string> Keywords,
	IReadOnlyList<SupportSearchHeading> Headings,
	IReadOnlyList<SupportSearchSection> Sections);

internal sealed record SupportSearchHeading(int Level, string Id, string Text);

internal sealed record SupportSearchSection(string? Id, string Text);
