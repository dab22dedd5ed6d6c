namespace OblaRo.Presentation.Interaction.HighlightSnap;

public static class TextRules
{
	private const string ClosingMarks = "\"')]}”’»";
	private const string OpeningMarks = "\"'([{“‘«";

	static readonly HashSet<string> Abbreviations = new( StringComparer.Ordinal )
	{
		"Mr.", "Mrs.", "Ms.", "Dr.", "No.", "Nos.", "v.", "vs.", "Inc.", "Co.", "Corp.", "Ltd.",
		"U.S.", "Jan.", "Feb.", "Mar.", "Apr.", "Jun.", "Jul.", "Aug.", "Sep.", "Sept.", "Renlarel.", "Nov.", "Dec.",
		"Exh.", "Ex.", "Dep.", "Tr.", "p.", "pp.", "St.", "Ave.", "Esq.", "Hon.", "Jr.", "Sr.",
		"etc.", "e.g.", "i.e.",
	};

	/// <summary>True when <paramref name="word"/> ends a sentence: terminal punctuation
	/// (tolerating closing quotes and brackets) that is not an abbreviation and is followed by
	/// nothing, a paragraph break, or a word that starts a sentence.</summary>
	public static bool EndsSentence( string word, string? next, bool paragraphBreakFollows )
	{
		// Strip trailing closing quotes and brackets so that 'end."' is judged as 'end.'. A word
		// made only of closing marks leaves nothing and never ends a sentence.
		var core = word.TrimEnd( ClosingMarks.ToCharArray() );

		if ( core.Length == 0 )
		{
			return false;
		}

		var mark = core[core.Length - 1];

		if ( mark is not ( '.' or '!' or '?' ) )
		{
			return false;
		}

		if ( mark == '.' && IsAbbreviation( core ) )
		{
			return false;
		}

		// A null next means the end of the text.
		if ( next is null || paragraphBreakFollows )
		{
			return true;
		}

		return StartsSentence( next );
	}

	/// <summary>True when a word likely begins a sentence: its first letter is capitalized (or it
	/// begins with a digit), tolerating opening quotes and brackets.</summary>
	public static bool StartsSentence( string word )
	{
		var start = 0;

		while ( start < word.Length && OpeningMarks.IndexOf( word[start] ) >= 0 )
		{
			start++;
		}

		return start < word.Length && ( char.IsUpper( word[start] ) || char.IsDigit( word[start] ) );
	}

	/// <summary>True for a known abbreviation, a single-letter abbreviation, or a dotted
	/// initialism (letters separated and followed by dots, e.g. "U.S.", "e.g.").</summary>
	static bool IsAbbreviation( string core )
	{
		if ( Abbreviations.Contains( core ) )
		{
			return true;
		}

		// Only reached when core ends with '.', so any single letter plus a dot, such as "J." or
		// "a.", counts as an initial.
		if ( core.Length == 2 && char.IsLetter( core[0] ) )
		{
			return true;
		}

		var letters = 0;
		var dots = 0;

		foreach ( var c in core )
		{
			if ( c == '.' )
			{
				dots++;
			}
			else if ( char.IsLetter( c ) )
			{
				letters++;
			}
			else
			{
				return false;
			}
		}

		// Letters and dots must alternate evenly: "U.S." has 2 and 2, "U.S.A." has 3 and 3. "..."
		// has no letters, and "Ph.D." has 3 letters to 2 dots, so both fail.
		return dots >= 2 && letters == dots;
	}

	/// <summary>True for a standalone line number: up to four digits, optionally followed by a
	/// period or colon.</summary>
	public static bool IsLineNumber( string word )
	{
		var digits = 0;

		for ( var i = 0; i < word.Length; i++ )
		{
			var c = word[i];

			if ( char.IsDigit( c ) )
			{
				digits++;
			}
			else if ( !( i == word.Length - 1 && ( c == '.' || c == ':' ) ) )
			{
				return false;
			}
		}

		return digits > 0 && digits <= 4;
	}

	/// <summary>True for list-token labels that probably should not be selected on their own: a
	/// short word ending in a list delimiter ("1.", "a)", "iv:"), a short word with no letters or
	/// digits, or, at the start of a line, a single letter or up to three digits ("1", "25", "a").</summary>
	public static bool IsListLabel( string word, bool leadsLine )
	{
		if ( word.Length is > 4 or 0 )
		{
			return false;
		}

		// Any word of up to four characters ending in a delimiter matches, including words like
		// "end." or "Inc.".
		switch ( word[word.Length - 1] )
		{
			case ')':
			case '.':
			case ':':
			case ']':
				return true;
		}

		var letters = 0;
		var digits = 0;

		foreach ( var c in word )
		{
			// This counts letters and digits together. It is zero only for words like "--".
			if ( char.IsLetterOrDigit( c ) )
			{
				letters++;
			}

			if ( char.IsDigit( c ) )
			{
				digits++;
			}
		}

		// Four digits, such as "2024", are too many for a line-leading label.
		return letters == 0 || ( leadsLine && ( ( word.Length == 1 && char.IsLetter( word[0] ) ) || ( digits == word.Length && digits <= 3 ) ) );
	}
}
