namespace OblaRo.Graphics.Media.Prefetch;

/// <summary>
/// Stable owner for one prefetch plan. Ownership lets a scheduler update one
/// session's plan without releasing prepared output still referenced by other
/// sessions.
/// </summary>
public sealed record PrefetchScope(string Id)
{
    /// <summary>
    /// Part of record equality, so scopes with equal Ids but different Owners compare unequal.
    /// </summary>
    public SessionOwner? Owner { get; init; }
}
