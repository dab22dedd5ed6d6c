namespace OblaRo.Services.TextRecognition;

/// <summary>
/// Decides whether a PDF page's extracted text layer is real enough to use.
/// </summary>
/// <remarks>
/// A layer is trusted only when it carries enough alphabetic words and few enough glyphs without
/// a Unicode mapping.
/// </remarks>
public static class PdfTextSufficiency
{
	/// <summary>
	/// The minimum number of alphabetic words a page must carry to trust its text layer.
	/// </summary>
	public const int MinAlphabeticWords = 10;

	/// <summary>
	/// The maximum fraction of glyphs that may fail to map to Unicode.
	/// </summary>
	public const double MaxUnmappedRatio = 0.1;

	/// <summary>
	/// Whether these words are sufficient evidence of a real text layer.
	/// </summary>
	/// <param name="words">The page's extracted text words.</param>
	/// <param name="unmappedGlyphs">The provider's count of glyphs with no Unicode mapping.</param>
	public static bool IsSufficient(IReadOnlyList<string> words, int unmappedGlyphs)
	{
		int alphabeticWords = 0;
		int characters = 0;

		foreach (string word in words)
		{
			characters += word.Length;

			if (HasLetters(word))
			{
				alphabeticWords++;
			}
		}

		// A page with fewer than ten qualifying words is rejected whatever its glyph count.
		if (alphabeticWords < MinAlphabeticWords)
		{
			return false;
		}

		// The ratio test is strict. With 200 characters, 12 unmapped glyphs (0.06) passes, but 20
		// (exactly 0.1) fails.
		return characters == 0 || unmappedGlyphs / (double)characters < MaxUnmappedRatio;
	}

	// Two letters, not one, so a stray "a" or "I" does not count as an alphabetic word.
	private static bool HasLetters(string word)
	{
		int letters = 0;

		foreach (char c in word)
		{
			if (char.IsLetter(c))
			{
				letters++;
			}
		}

		return letters >= 2;
	}
}
