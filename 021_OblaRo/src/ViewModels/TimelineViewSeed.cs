
namespace OblaRo.ViewModels;

/// <summary>
/// Carries immutable timeline ranges and a position into ViewModels.
/// </summary>
/// <param name="Content">The content range.</param>
/// <param name="Total">The total range.</param>
/// <param name="Position">The position.</param>
public readonly record struct TimelineViewSeed(
	TimeRange Content,
	TimeRange Total,
	TimeSpan Position)
{
}
