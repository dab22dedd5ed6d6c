using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using OblaRo.Graphics.Rendering;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Immutable result of a complete visual tree pass.
/// </summary>
public sealed record FrameResult(
	Visual                            Root,
	FrameRenderInfo                   RenderInfo,
	ImmutableDictionary<Id<Visual>, LayoutResult> LayoutResults,
	ImmutableDictionary<Id<Visual>, RenderResult> RenderResults)
{
	public static FrameResult Empty { get; } = new(
		Root: Visual.Empty,
		RenderInfo: FrameRenderInfo.Empty,
		LayoutResults: ImmutableDictionary<Id<Visual>, LayoutResult>.Empty,
		RenderResults: ImmutableDictionary<Id<Visual>, RenderResult>.Empty);

	/// <summary>
	/// Find a visual by its stable identity. Indexes are built lazily.
	/// </summary>
	public Visual? FindVisualById(Id<Visual> visualId)
	{
		// Built from Root on the first lookup, then reused for every later lookup against the
		// same Root.
		var visualsById = VisualIndexes.GetValue(Root, static root =>
		{
			var index = new Dictionary<Id<Visual>, Visual>();
			IndexVisuals(root, index);
			return index;
		});
		return visualsById.TryGetValue(visualId, out var visual) ? visual : null;
	}

	private static readonly ConditionalWeakTable<Visual, Dictionary<Id<Visual>, Visual>> VisualIndexes = new();

	private static void IndexVisuals(Visual visual, Dictionary<Id<Visual>, Visual> index)
	{
		// Walks depth first, parent before children; on a duplicate Id the first visual found is
		// kept.
		index.TryAdd(visual.Id, visual);
		foreach (var child in visual.Children)
			IndexVisuals(child, index);
	}
}
