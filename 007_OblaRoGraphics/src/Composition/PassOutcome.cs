namespace OblaRo.Graphics.Composition;

/// <summary>The result of running a single render pass within a graph execution.</summary>
public enum PassOutcome : byte
{
	/// <summary>Drew into a WorkingBuffer.</summary>
	Rendered,
	/// <summary>Intentionally did not render (idle decoder, not yet due).</summary>
	NoRender,
	/// <summary>Held the last output (HeldOnMedia with a held bitmap).</summary>
	Held,
	/// <summary>Threw or returned null; missing resource or shader.</summary>
	Faulted,
}
