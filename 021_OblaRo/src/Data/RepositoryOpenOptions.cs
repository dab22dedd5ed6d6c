namespace OblaRo.Data;

/// <summary>
/// How a repository context opens its transaction.
/// </summary>
[Flags]
public enum RepositoryOpenOptions
{
    None = 0,

    /// <summary>Fail at once when the case is busy instead of retrying.</summary>
    DisallowRetries = 1,

    /// <summary>A busy case fails quietly, without telling the user.</summary>
    Speculative = 2,
}
