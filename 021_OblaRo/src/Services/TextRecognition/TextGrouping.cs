namespace OblaRo.Services.TextRecognition;

/// <summary>
/// Groups recogniser output into reading lines.
/// </summary>
/// <remarks>
/// Uses the recogniser's own line indices when they are supplied for every word; otherwise
/// words whose vertical centres lie close together are clustered into one line. Words within a
/// line are ordered left to right and lines top to bottom.
/// </remarks>
public static class TextGrouping
{
	/// <summary>
	/// Groups words into lines in reading order.
	/// </summary>
	/// <param name="words">Words in page space.</param>
	/// <param name="lineHints">The recogniser's own line indices, when it provided them reliably.</param>
	public static IReadOnlyList<TextLine> Lines(IReadOnlyList<TextWord> words, IReadOnlyList<int>? lineHints)
	{
		if (words.Count == 0)
		{
			return [];
		}

		// Hints are used only when there is one for every word. Otherwise the words fall back to
		// geometric clustering.
		List<List<TextWord>> clusters = lineHints is not null && lineHints.Count == words.Count
			? ByHint(words, lineHints)
			: ByGeometry(words);

		List<TextLine> lines = new(clusters.Count);

		foreach (List<TextWord> cluster in clusters)
		{
			// Ascending along the line, which also puts reversed clusters back in reading order.
			cluster.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
			lines.Add(TextLine.Of(cluster));
		}

		// Lines are ordered by the vertical centre of their union box, whichever way they were
		// clustered.
		lines.Sort((a, b) => a.Box.CenterY.CompareTo(b.Box.CenterY));

		return lines;
	}

	private static List<List<TextWord>> ByHint(IReadOnlyList<TextWord> words, IReadOnlyList<int> hints)
	{
		// The sorted keys give clusters in ascending hint order. Final line order still comes from
		// the centre sort in Lines.
		SortedDictionary<int, List<TextWord>> grouped = new();

		for (int i = 0; i < words.Count; i++)
		{
			if (!grouped.TryGetValue(hints[i], out List<TextWord>? cluster))
			{
				grouped[hints[i]] = cluster = [];
			}

			cluster.Add(words[i]);
		}

		return [.. grouped.Values];
	}

	private static List<List<TextWord>> ByGeometry(IReadOnlyList<TextWord> words)
	{
		// Sorting by centre lets each word be compared only with the line currently being built.
		List<TextWord> byPosition = [.. words.OrderBy(w => w.Box.CenterY)];
		List<List<TextWord>> clusters = [];
		List<TextWord> current = [byPosition[0]];
		float lineCenter = byPosition[0].Box.CenterY;
		float lineHeight = byPosition[0].Box.Height;

		for (int i = 1; i < byPosition.Count; i++)
		{
			TextWord word = byPosition[i];
			// The tolerance is half the smaller of the two heights, so a tall word cannot pull in
			// a neighbouring line. For example, heights of 0.02 and 0.01 give a tolerance of
			// 0.005.
			float tolerance = Math.Min(lineHeight, word.Box.Height) / 2f;

			if (Math.Abs(word.Box.CenterY - lineCenter) <= tolerance)
			{
				current.Add(word);
				// The line centre is a running mean. Starting at 0.500 with one word, adding a
				// word at 0.504 moves it to 0.502.
				lineCenter += (word.Box.CenterY - lineCenter) / current.Count;
				// The line height tracks the tallest word, which widens the tolerance only up to
				// the next word's own half-height.
				lineHeight = Math.Max(lineHeight, word.Box.Height);
			}
			else
			{
				clusters.Add(current);
				current = [word];
				lineCenter = word.Box.CenterY;
				lineHeight = word.Box.Height;
			}
		}

		// The last open cluster is never closed inside the loop, so it is added here.
		clusters.Add(current);

		return clusters;
	}
}
