namespace OblaRo.ViewModels;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Shared helpers for the iterative model→layer swap feature.
/// </summary>
[ExcludeFromCodeCoverage]
public static class ModelLayerLimits {
	/// <summary>
	/// These limits cap each pass of the model-to-layer swap, at most forty items per generation
	/// and four levels deep.
	/// </summary>
	public const int MaxItemsPerGeneration = 40;
	public const int MaxDepth = 4;
	public const string ShowAllLayersLabel = "Show All Layers";
	/// <summary>
	/// When a chain is shown, its parts are joined with this separator, for example "a/b/c".
	/// </summary>
	public const string ChainSeparator = "/";
}
