using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// The presentation background <em>owns</em> its slice of the composition: the
/// operator's solid colour and optional full-bleed image are an ordinary
/// background layer. The class is the single place that reads and rewrites those
/// layers.
///
/// The background slice sits at the composition's lowest z-index, under
/// everything else the composition shows.
/// </summary>
public static class PresentationBackgroundLayer
{
    /// <summary>
    /// The layer's <em>channel</em> (<see cref="SemanticKey.Head"/>), shared by
    /// every layer of the background slice. Its bound media keeps the
    /// per-content suffix.
    /// </summary>
    public const string KeyHead = "presentationBackground";

    /// <summary>The backdrop is the bottom layer.</summary>
    public const int LayerZIndex = 0;

    /// <summary>Whether the layer is one this class authored.</summary>
    public static bool IsPresentationBackground( this Visual visual ) => visual.Key.Head == KeyHead;

    /// <summary>
    /// The composition slice the operator's settings author: the solid colour as
    /// a full-bleed color layer, then the full-bleed image with its fit, each only
    /// while configured. Gathered back-to-front (colour first) in one pass and
    /// assigned once.
    /// </summary>
    /// <param name="paths">Workspace paths; <see langword="null"/> leaves the
    /// image out.</param>
    public static ImmutableArray<Visual> Author( PresentationBackgroundSettings settings, IPaths? paths )
    {
        // At most two layers, colour then image, so both share z-index 0 and insertion order keeps
        // the image drawn over the colour.
        var layers = ImmutableArray.CreateBuilder<Visual>( 2 );

        // Black is treated as "no colour": it authors no layer at all, so a composition with only
        // a black backdrop has an empty slice.
        if ( settings.Color != Drawing.Colors.Black )
        {
            layers.Add( new Visual
            {
                Id = Id<Visual>.NextId(),
                Key = SemanticKey.Create( KeyHead ),
                Style = new Style { Fill = new Brush.SolidColor( settings.Color.ToObsidian() ) },
                Geometry = new Geometry.LayoutBounds(),
                Layout = Layout.Anchored.Full,
                ZIndex = LayerZIndex,
                IsInteractive = false
            } );
        }

        // Without paths, or when the store resolves no file for the settings' image name, the
        // image layer is left out and only the colour (if any) remains.
        var imagePath = paths is null ? null : PresentationBackgroundStore.ResolvePath( paths, settings.ImageFileName );
        if ( imagePath is { } path )
        {
            var descriptor = new MediaDescriptor.Image( path );

            // The key carries the descriptor as its suffix, which Descriptor later reads back to
            // match this layer's prefetch hint.
            layers.Add( new Visual
            {
                Id = Id<Visual>.NextId(),
                Key = SemanticKey.Create( KeyHead, descriptor.ToString() ),
                Style = new Style { Fill = new Brush.Content() },
                Geometry = new Geometry.Content(),
                ClippingMask = new Geometry.Content(),
                Layout = new Layout.Fit { ScaleMode = ToScaleMode( settings.Fit ) },
                ZIndex = LayerZIndex,
                IsInteractive = false
            } );
        }

        // Empty when the colour is black and no image resolves; Replace then only strips the old
        // slice.
        return layers.ToImmutable();
    }

    /// <summary>Whether the layer is the operator's solid colour.</summary>
    public static bool IsColorLayer( this Visual layer ) => layer.Style.Fill is Brush.SolidColor;

    /// <summary>The graphics scale mode for an image fit.</summary>
    public static ScaleMode ToScaleMode( PresentationBackgroundFit fit ) => fit switch
    {
        PresentationBackgroundFit.Center => ScaleMode.Native,
        PresentationBackgroundFit.Stretch => ScaleMode.Fill,
        _ => ScaleMode.Proportional
    };

    /// <summary>
    /// A composition with the background slice replaced by the settings' layers.
    /// </summary>
    public static OblaRo.Graphics.Composition.Composition WithPresentationBackground(
        this OblaRo.Graphics.Composition.Composition composition,
        PresentationBackgroundSettings settings,
        IPaths? paths ) => Replace( composition, Author( settings, paths ) );

    /// <summary>A composition without the background slice.</summary>
    public static OblaRo.Graphics.Composition.Composition WithoutPresentationBackground( this OblaRo.Graphics.Composition.Composition composition ) =>
        Replace( composition, ImmutableArray<Visual>.Empty );

    /// <summary>
    /// A composition whose background slice keeps its layers but shows or hides
    /// them whole: the presenter's backdrop toggle. Unchanged when every layer
    /// of the slice already has the requested visibility.
    /// </summary>
    public static OblaRo.Graphics.Composition.Composition WithPresentationBackgroundVisibility(
        this OblaRo.Graphics.Composition.Composition composition,
        bool visible )
    {
        // Only background layers are compared; layers of other channels never affect whether a
        // copy is made.
        if ( !composition.Root.Children.Any( c => c.IsPresentationBackground() && c.IsVisible != visible ) )
        {
            return composition;
        }

        // Rebuilt only when some background layer must flip, so toggling to the current state
        // returns the very same instance and equality checks downstream see no change.
        ImmutableArray<Visual> children = [ .. composition.Root.Children
            .Select( c => c.IsPresentationBackground() ? c with { IsVisible = visible } : c ) ];
        return composition with { Root = composition.Root with { Children = children } };
    }

    /// <summary>
    /// A composition with the background slice replaced by <paramref name="layers"/>
    /// (or none), each layer's image keeping its ready prefetch hint.
    /// </summary>
    private static OblaRo.Graphics.Composition.Composition Replace( OblaRo.Graphics.Composition.Composition composition, ImmutableArray<Visual> layers )
    {
        var previous = composition.Root.Children.Where( c => c.IsPresentationBackground() ).ToList();
        // Nothing to remove and nothing to add: the composition is returned untouched, avoiding a
        // rebuild and a new prefetch list.
        if ( layers.IsEmpty && previous.Count is 0 )
        {
            return composition;
        }

        // A mutable projection for the swap: the slice out, each layer back in
        // (already authored, so they re-enter unchanged), built once.
        var builder = VisualBuilder.FromVisual( composition.Root );
        // Removes by key head rather than by the earlier snapshot, so every layer of the slice
        // goes, including any the colour and image checks would no longer author.
        foreach ( var bv in builder.Children.Where( c => c.Key.Head == KeyHead ).ToList() )
        {
            builder.RemoveChild( bv );
        }

        // Inserted ahead of the other children, so the stable z-index order draws the slice under
        // everything else at its z-index.
        for ( var i = 0; i < layers.Length; i++ )
        {
            builder.InsertChild( i, VisualBuilder.FromVisual( layers[i] ) );
        }

        // Every previous layer's image hint leaves, the new layers' follow,
        // and all other hints survive unchanged.
        var previousDescriptors = previous.Select( Descriptor ).OfType<MediaDescriptor>().ToHashSet();
        // With no previous image there is nothing to drop, so the existing hint list is reused
        // instead of filtered.
        var prefetch = previousDescriptors.Count is 0
            ? composition.PrefetchHints
            : composition.PrefetchHints.RemoveAll( h => previousDescriptors.Contains( h.Descriptor ) );
        // Each new image gets an Immediate hint even if an equal one survived the removal above, since
        // only descriptors of the previous slice were taken out.
        foreach ( var layer in layers.Select( Descriptor ).OfType<MediaDescriptor>() )
        {
            prefetch = prefetch.Add( new PrefetchHint( layer, PrefetchPriority.Immediate ) );
        }

        // Root and hints are swapped together so the composition never references an image whose
        // hint was dropped.
        return composition with { Root = builder.Build(), PrefetchHints = prefetch };
    }

    /// <summary>The media a layer loads, when it is media rather than a colour.</summary>
    public static MediaDescriptor? Descriptor( Visual layer ) =>
        layer.Key.TryGetMediaDescriptor( out var descriptor ) ? descriptor : null;
}
