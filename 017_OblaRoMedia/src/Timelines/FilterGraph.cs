namespace OblaRo.Media.Timelines;

/// <summary>Directives between `[in] ... [out]`</summary>
public sealed record FilterChain(
        IReadOnlyList<string> Inputs, IReadOnlyList<Filter> Filters, string Output)
{
    /// <summary>
    /// Inputs are joined with no separator, so labels such as "[0:v][1:v]" must carry their own
    /// brackets.
    /// </summary>
    public override string ToString() =>
            $"{string.Concat(Inputs)} {string.Join(", ", Filters)} {Output}";
}

/// <summary>
/// A filter graph as data. For debugging, testing and finding pipeline errors.
/// </summary>
public sealed class FilterGraph
{
    /// <summary>
    /// Chains are kept in insertion order, which is the order they appear in the serialised graph.
    /// </summary>
    readonly List<FilterChain> _chains = [];

    public void Add(FilterChain chain) => _chains.Add(chain);

    /// <summary>The `-filter_complex` argument exactly.</summary>
    public string Serialize() => string.Join(
            "; ", _chains.Select(c => c.ToString()));
}
