/*
 * Holds a loaded visual's id and annotation builders, plus optional display settings that stay
 * null unless given.
 */
namespace OblaRo.Presentation.Composition;

using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Spatial;

/// <summary>
/// Record equality compares Annotations by underlying array, so equal contents held in separate
/// arrays make two records unequal.
/// </summary>
public sealed record LoadedMedia(
	Id<Visual> MediaId,
	ImmutableArray<VisualBuilder> Annotations,
	Layout? Layout = null,
	Layout? ScrollLayout = null,
	Geometry? Mask = null,
	ModelCamera? Camera = null,
	Extent? Viewport = null,
	Color? Background = null,
	ModelEnvironment? Environment = null,
	string? CustomEnvironment = null,
	ModelNodeSet? HiddenNodes = null );
