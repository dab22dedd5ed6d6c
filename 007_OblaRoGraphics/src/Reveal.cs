#nullable enable
using System;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using OblaRo.Graphics;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics;

/// <summary>
/// Reveal transition state that controls how content becomes visible on a targeted node subtree.
/// </summary>
/// <param name="Shape">Reveal shape used by the renderer</param>
/// <param name="Progress">Normalized reveal progress in the range [0, 1]</param>
/// <param name="Invert">When <c>true</c>, reveal direction is reversed</param>
/// <param name="Feather">When <c>true</c>, the reveal's edge is softened</param>
public sealed record Reveal(
    RevealShape Shape,
    float Progress,
    bool Invert = false,
    bool Feather = false);
