/*
 * Ranks text against a space-separated query: every token must occur, and each adds 3, 2 or 1.
 */
namespace OblaRo.Services.UnifiedSearch;

public static class UnifiedSearchScorer
{
    public static string[] Tokenize(string query)
    {
        // An empty query gives no tokens, so Score returns 0.
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// 0 when any token is missing; otherwise text-prefix &gt; word-prefix &gt; substring.
    /// </summary>
    public static int Score(string text, string[] tokens)
    {
        int score = 0;
        foreach (string token in tokens)
        {
            // For "New project" with tokens "new" and "pro", the score is 3 plus 2 via " pro",
            // totalling 5.
            if (text.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                score += 3;
            else if (text.Contains(" " + token, StringComparison.OrdinalIgnoreCase))
                score += 2;
            else if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                score += 1;
            else
                return 0;
        }
        return score;
    }
}
