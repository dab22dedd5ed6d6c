using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>Set the visibility of the composition's root.</summary>
/// <remarks>Pure data: the composition in, the updated composition out. The root is always present, so this always succeeds.</remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SetRootVisibilityCommand>))]
public sealed class SetRootVisibilityHandler : ICompositionCommandHandler<SetRootVisibilityCommand>
{
	/// <inheritdoc />
	public bool TryApply(OblaRo.Graphics.Composition.Composition composition, SetRootVisibilityCommand command, [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
	{
		// Only the root's visibility changes; children keep their own flags, and tracks are left
		// as they were.
		result = composition with { Root = composition.Root with { IsVisible = command.IsVisible } };
		// Root is never missing, so the command always applies.
		return true;
	}
}
