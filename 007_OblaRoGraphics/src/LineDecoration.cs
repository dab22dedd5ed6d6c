#nullable enable

namespace OblaRo.Graphics;

/// <summary>
/// Base type for decorations that can be applied to line endpoints.
/// </summary>
/// <remarks>
/// Each concrete decoration owns its own geometry-generation contract.
/// Callers produce decorations via factories and hand them to
/// <see cref="LineDecorations"/>; consumers (e.g. mesh generators) read
/// decoration data and emit vertices, passing along the properties the
/// decoration declares it needs.
/// <para>
/// When you need a new decoration style:
/// <list type="number">
///   <item>Create a new record that inherits from this class</item>
///   <item>Add a new shape/factory in the Scene layer</item>
///   <item>Implement the mesh generation in the matching Feature implementation</item>
/// </list>
/// </para>
/// </remarks>
public abstract partial record LineDecoration
{
    /// <remarks>Keep protected, or dotnet/roslyn#41194 will not let you define your copy constructor.</remarks>
    protected LineDecoration(LineDecoration original)
    {
    }

    /// <summary>
    /// Declaring the copy constructor suppresses the implicit parameterless one. Derived records
    /// such as Arrowhead chain to this constructor, so removing it breaks every decoration
    /// subclass. Keeping it protected leaves construction to derived records only.
    /// </summary>
    protected LineDecoration()
    {
    }
}

#region Arrowhead

public partial record LineDecoration
{
    /// <summary>
    /// Arrowhead decoration primarily for lines.
    /// </summary>
    /// <param name="WidthScale">Width multiplier; base width is 2x stroke width</param>
    /// <param name="LengthScale">Length multiplier; base length is 4x stroke width</param>
    /// <param name="IndentRatio">Triangle tail indent for head arrowheads</param>
    /// <param name="MaxLengthPercent">Length cap relative to line length for tail arrowheads</param>
    public sealed record Arrowhead(float WidthScale, float LengthScale, float IndentRatio, float MaxLengthPercent)
        : LineDecoration
    {
        /// <summary>
        /// Gets the default arrowhead instance.
        /// </summary>
        public static Arrowhead Default { get; } = new(
            WidthScale: 2.0f,
            LengthScale: 4.0f,
            IndentRatio: 0.2f,
            MaxLengthPercent: 0.4f);
    }
}

#endregion
