/*
 * Resolves binding requests through the supplied binding context once per visual and binding key,
 * and caches each result for reuse within the frame. It also records a snapshot entry per binding
 * key, indexes resolutions by visual and resource kind for FindResolution, and keeps every lease
 * it receives. Those leases are released when the context is disposed.
 */
using System.Collections.Generic;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Base implementation of context shared by render replay and storyboard apply.
/// </summary>
public abstract class FrameContext : Disposable, IFrameContext
{
	protected FrameContext(FrameRenderInfo renderInfo, IBindingContext bindingContext)
	{
		RenderInfo     = renderInfo;
		BindingContext = bindingContext;
	}

	protected IBindingContext         BindingContext  { get; }
	protected List<BindingResolution> ResolvedBindings { get; } = new();
	protected FrameBindingSnapshot    BindingSnapshot  { get; } = new();
	protected List<SessionLease>      Leases          { get; } = new();

	/// <summary>
	/// Repeat requests for the same visual and binding key hit this cache, so they take no new
	/// lease and add no new snapshot entry.
	/// </summary>
	private readonly Dictionary<(Id<Visual> VisualId, BindingKey BindingKey), BindingResolution>  _resolutions       = new();
	/// <summary>
	/// TryAdd keeps the first resolution of each kind for a visual, so a later binding key that
	/// resolves to the same kind never replaces it.
	/// </summary>
	private readonly Dictionary<(Id<Visual> VisualId, ResourceKind Kind), BindingResolution>      _resolutionsByKind = new();

	public IReadOnlyList<BindingResolution> ResolveBindings(IReadOnlyList<BindingRequest> requests)
	{
		// An empty request list returns a shared empty array and changes no state.
		if (requests.Count == 0)
			return Array.Empty<BindingResolution>();

		var results = new List<BindingResolution>(requests.Count);

		foreach (var request in requests)
		{
			var lookup = (request.VisualId, request.BindingKey);
			// A cached hit is returned again in order but is not added to ResolvedBindings a
			// second time.
			if (_resolutions.TryGetValue(lookup, out var cached))
			{
				results.Add(cached);
				continue;
			}

			// The context takes ownership of any lease returned here and disposes it in Dispose.
			var resolution = BindingContext.ResolveBinding(request, RenderInfo.Owner, out var lease);
			if (lease is not null)
				Leases.Add(lease);

			// The snapshot is keyed by binding key alone, so the first resolution for a key wins
			// even across different visuals.
			BindingSnapshot.Entries.TryAdd(
				resolution.BindingKey,
				new BindingSnapshotEntry(
					resolution.State,
					resolution.LayoutRevision,
					resolution.RenderRevision,
					resolution.IsFinal,
					resolution.Fault));

			_resolutions[lookup]                                                       = resolution;
			_resolutionsByKind.TryAdd((request.VisualId, resolution.Kind), resolution);
			ResolvedBindings.Add(resolution);
			results.Add(resolution);
		}

		return results;
	}

	public BindingResolution FindResolution(Id<Visual> visualId, ResourceKind kind)
		=> _resolutionsByKind.GetValueOrDefault((visualId, kind));

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (disposing)
		{
			// Leases are only released on explicit disposal; clearing the list means a second
			// disposal finds nothing left to release.
			foreach (var lease in Leases)
				lease.Dispose();
			Leases.Clear();
		}
	}

	IReadOnlyList<BindingResolution>  IFrameContextBase.ResolvedBindings    => ResolvedBindings;
	IBindingSnapshot                  IFrameBindingContext.BindingSnapshot  => BindingSnapshot;
	public FrameRenderInfo            RenderInfo                      { get; }
}
