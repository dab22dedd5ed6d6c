namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// Converts a published support-search index document into unified-search help entries. Used by
/// <see cref="UnifiedSearchHelpIndexService"/> when it loads the index.
/// </summary>
internal static class SupportSearchHelpEntries
{
    /// <summary>URL path prefix of the support site; only these pages are OblaRo help articles.</summary>
    public const string SupportPathPrefix = "/support/";

    // Paragraph text is split into entries of at most this many words so a long paragraph can't
    // match a query using words scattered across it — a match covers a short passage instead.
    internal const int MaxChunkWords = 60;

    /// <summary>Builds entries for the help articles (URLs under <see cref="SupportPathPrefix"/>), in document order.</summary>
    public static IReadOnlyList<UnifiedSearchHelpEntry> Build(IEnumerable<SupportSearchArticle> articles)
    {
        // Entries keep article order and, within an article, the order added below: title,
        // teaching text, headings, then section passages.
        var entries = new List<UnifiedSearchHelpEntry>();

        foreach (var article in articles)
        {
            // Ordinal and case-sensitive, so a URL starting "/Support/" or without the leading
            // slash is dropped.
            if (article.Url.StartsWith(SupportPathPrefix, StringComparison.Ordinal))
                AddArticle(entries, article);
        }

        return entries;
    }

    private static void AddArticle(List<UnifiedSearchHelpEntry> entries, SupportSearchArticle article)
    {
        var pageUrl = article.Url;
        var title = article.Title;

        // The whole article at a glance — matches register against its title, questions, and keywords
        entries.Add(new UnifiedSearchHelpEntry(UnifiedSearchHelpEntryKind.PageTitle,
            title, title, article.Section, pageUrl, anchor: null));

        var teachingParts = new List<string>();

        if (!string.IsNullOrWhiteSpace(article.Summary))
            teachingParts.Add(article.Summary.Trim());

        teachingParts.AddRange(article.Questions);
        teachingParts.AddRange(article.Keywords);

        // An article with no summary, questions or keywords gets no teaching entry; the raw list
        // still feeds the snippet, so it shows the summary when present, else the first question
        // or keyword.
        if (teachingParts.Count > 0)
        {
            // De-dupe here rather than trusting the build script to have done it
            var searchText = string.Join(' ', teachingParts.Distinct(StringComparer.Ordinal));

            entries.Add(new UnifiedSearchHelpEntry(UnifiedSearchHelpEntryKind.Content,
                title, searchText, Snippet(teachingParts[0]), pageUrl, anchor: null));
        }

        // Section headings give the result list page structure (page › heading) and let a match
        // open the right place in a long help article
        var sectionHeadingByAnchor = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var heading in article.Headings)
        {
            // TryAdd keeps the first text for a repeated anchor id; the heading entry itself is
            // still added for every repeat.
            sectionHeadingByAnchor.TryAdd(heading.Id, heading.Text);

            entries.Add(new UnifiedSearchHelpEntry(UnifiedSearchHelpEntryKind.Heading,
                heading.Text, heading.Text, title, pageUrl, "#" + heading.Id));
        }

        foreach (var section in article.Sections)
        {
            // Prose above the first content heading has no anchor and sits under the page title
            var sectionTitle = section.Id != null && sectionHeadingByAnchor.TryGetValue(section.Id, out var heading)
                ? heading
                : title;
            // A section whose id has no matching heading keeps its anchor but is labelled with the
            // page title.
            var anchor = section.Id != null ? "#" + section.Id : null;

            // A section of only whitespace yields no words and so no entries.
            foreach (var chunk in Chunk(section.Text.Split(_whitespace, StringSplitOptions.RemoveEmptyEntries)))
            {
                entries.Add(new UnifiedSearchHelpEntry(UnifiedSearchHelpEntryKind.Content,
                    sectionTitle, chunk, Snippet(chunk), pageUrl, anchor));
            }
        }
    }

    /// <summary>
    /// Splits words into chunks of at most <see cref="MaxChunkWords"/>, ending each at a sentence
    /// boundary when one fits — so a match points at one self-contained passage, not the whole page.
    /// </summary>
    internal static IEnumerable<string> Chunk(ReadOnlySpan<string> words)
    {
        var chunks = new List<string>();
        var start = 0;
        var lastSentenceEnd = -1;

        for (var i = 0; i < words.Length; i++)
        {
            // Check before adding a word, so every closed chunk fits the cap
            if (i - start + 1 > MaxChunkWords)
            {
                // With no sentence end since start, the chunk is cut hard at exactly the cap.
                var end = lastSentenceEnd >= start ? lastSentenceEnd + 1 : i;
                chunks.Add(string.Join(' ', words.Slice(start, end - start).ToArray()));
                start = end;
                // The cut word has not been checked yet, so a sentence end at i is recorded just
                // below for the new chunk.
                lastSentenceEnd = -1;
            }

            if (EndsSentence(words[i]))
                lastSentenceEnd = i;
        }

        // Empty input gives an empty list; otherwise the remainder, possibly shorter than a
        // sentence, is the last chunk.
        if (start < words.Length)
            chunks.Add(string.Join(' ', words.Slice(start).ToArray()));

        return chunks;
    }

    private static bool EndsSentence(string word) =>
        word.Length > 0 && word[word.Length - 1] is '.' or '!' or '?';

    /// <summary>
    /// Cuts at 90 UTF-16 chars, which may split a word or a surrogate pair.
    /// </summary>
    private static string Snippet(string text) =>
        text.Length <= 90 ? text : text[..90].TrimEnd() + "…";

    private static readonly char[] _whitespace = ['\t', '\n', '\r', ' '];
}
