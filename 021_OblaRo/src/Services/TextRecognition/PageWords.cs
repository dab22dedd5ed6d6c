using System.Runtime.CompilerServices;

namespace OblaRo.Services.TextRecognition;

/// <summary>
/// A single word mapped to page space, for geometric queries.
/// </summary>
public sealed record TextWord(string Text, NormalizedBox Box);

/// <summary>
/// A reading line: words in reading order with their union box.
/// </summary>
public sealed record TextLine(IReadOnlyList<TextWord> Words, NormalizedBox Box)
{
	/// <summary>
	/// Builds a line from words already in reading order, computing its union box.
	/// </summary>
	public static TextLine Of(IReadOnlyList<TextWord> words)
	{
		// The word list must be non-empty. Grouping never produces an empty cluster, so that
		// caller always satisfies this.
		NormalizedBox box = words[0].Box;

		for (int index = 1; index < words.Count; index++)
		{
			box = box.Union(words[index].Box);
		}

		return new TextLine(words, box);
	}
}

/// <summary>
/// Normalised recognised text for one page.
/// </summary>
/// <remarks>
/// Words are grouped into lines, each ordered left to right, and lines are ordered top to
/// bottom.
/// </remarks>
public sealed record PageWords(IReadOnlyList<TextLine> Lines, PageWordsSource Source)
{
	/// <summary>
	/// A page with no recognised text.
	/// </summary>
	public static PageWords Empty(PageWordsSource source) => new([], source);

	/// <summary>
	/// Whether the page carries no text at all.
	/// </summary>
	public bool IsEmpty => Lines.Count == 0;

	/// <summary>
	/// The total number of words on the page.
	/// </summary>
	public int WordCount => Lines.Sum(l => l.Words.Count);

	/// <summary>
	/// Every word on the page, in reading order.
	/// </summary>
	public IEnumerable<TextWord> Words => Lines.SelectMany(l => l.Words);

	/// <summary>
	/// Maps a recogniser result into page space, grouping words by the recogniser's line
	/// indices when every word has one, and by geometry otherwise.
	/// </summary>
	public static PageWords FromOcr(OcrResult result)
	{
		TextWord[] words = new TextWord[result.Words.Count];
		int[] hints = new int[result.Words.Count];
		// An empty result starts out without hints. A single negative line index turns the hints
		// off for the whole page, and geometric grouping is used instead.
		bool hintsValid = result.Words.Count > 0;

		for (int i = 0; i < words.Length; i++)
		{
			OcrWord word = result.Words[i];
			// Boxes are clamped into page space before grouping, so later union and centre maths
			// stay within the page.
			words[i] = new TextWord(word.Text, word.Box.Clamp());
			hints[i] = word.Line;
			hintsValid &= word.Line >= 0;
		}

		return new PageWords(TextGrouping.Lines(words, hintsValid ? hints : null), PageWordsSource.Ocr);
	}

	/// <summary>
	/// Maps extracted text-layer words into page space. The layer carries no line structure.
	/// </summary>
	public static PageWords FromTextLayer(PdfPageText page)
	{
		TextWord[] words = new TextWord[page.Words.Count];

		for (int i = 0; i < words.Length; i++)
		{
			// Boxes are indexed in parallel with Words, so each box belongs to the word at the
			// same index.
			words[i] = new TextWord(page.Words[i], page.Boxes[i].Clamp());
		}

		return new PageWords(TextGrouping.Lines(words, null), PageWordsSource.TextLayer);
	}
}
