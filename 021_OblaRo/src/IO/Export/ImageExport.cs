using System.Collections.Immutable;

using OblaRo.Presentation.Composition;
using OblaRo.Spatial;

namespace OblaRo.IO.Export;

/// <summary>One layer inside an image slide: a PNG plus its placement.</summary>
/// <param name="Name">File base name of the layer.</param>
/// <param name="Role">What the layer renders.</param>
/// <param name="Png">PNG bytes of the layer.</param>
/// <param name="Bounds">Placement rectangle in slide pixels.</param>
public sealed record ImageSlideLayer(string Name, ImageLayerRole Role, byte[] Png, ExtentI Bounds);

/// <summary>One slide rendered as a layer stack.</summary>
/// <param name="Title">Slide title.</param>
/// <param name="Canvas">Full target size of the slide.</param>
/// <param name="Layers">Layers in draw order.</param>
public sealed record ImageSlide(string Title, SizeI Canvas, ImmutableArray<ImageSlideLayer> Layers);

/// <summary>
/// Image export model — every slide as an <see cref="ImageSlide"/> made of PNG layers,
/// at the output aspect's canvas size.
/// </summary>
/// <param name="Aspect">Target output aspect ratio.</param>
/// <param name="Canvas">Full target size.</param>
/// <param name="Slides">The exported slides.</param>
public sealed record ImageDeck(Aspect Aspect, SizeI Canvas, ImmutableArray<ImageSlide> Slides);
