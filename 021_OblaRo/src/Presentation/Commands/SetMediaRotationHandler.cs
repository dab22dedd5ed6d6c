using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Rotates the one media visual the command points at: walks the tree to it, swaps the
/// Content's rotation (keeping the mode and asset), and rewrites its key's descriptor.
/// Returns false unless the target is a visual currently filled with Content.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetMediaRotationCommand>))]
public sealed class SetMediaRotationHandler : ICompositionCommandHandler<SetMediaRotationCommand>
{
	/// <summary>
	/// result is null whenever this returns false.
	/// </summary>
	public bool TryApply(OblaRo.Graphics.Composition.Composition composition, SetMediaRotationCommand command, [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
	{
		result = null;
		var root = VisualBuilder.FromVisual(composition.Root);
		var target = FindById(root, command.MediaId);
		if (target?.Style.Fill is not Content content)
			return false;

		target.Style = target.Style with {Fill = content with {Rotation = command.Rotation}};
		// The fill is rotated even when the key carries no descriptor. The media instance is kept
		// as it was.
		if (target.Key.TryGetMediaDescriptor(out var descriptor))
			target.Key = SemanticKeys.Media(descriptor.WithRotation(command.Rotation.Degrees), target.Key.GetMediaInstance());

		// The input composition is left unchanged, and a new one carries the rebuilt root.
		result = composition with {Root = root.Build()};
		return true;
	}

	/// <summary>
	/// Depth-first and parent before children. The first visual with a matching id wins.
	/// </summary>
	private static VisualBuilder? FindById(VisualBuilder node, Id<Visual> id)
	{
		if (node.Id == id)
			return node;
		foreach (var child in node.Children)
			if (FindById(child, id) is {} found)
				return found;
		return null;
	}
}
