namespace OblaRo.Graphics;

/// <summary>
/// A node of a visual tree, built (<see cref="Visual"/>) or being built (<see cref="VisualBuilder"/>).
/// </summary>
public interface IVisual : IVisualInfo
{
    IReadOnlyList<IVisual> Children { get; }
}
