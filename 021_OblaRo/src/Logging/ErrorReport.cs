using System.Collections.Immutable;

namespace OblaRo.Logging;

/// <summary>
/// The exceptions attached to feedback that reports an error.
/// </summary>
public sealed record ErrorReport(ImmutableArray<Exception> Exceptions);
