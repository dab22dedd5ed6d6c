using System.Collections.Immutable;

using OblaRo.Spatial;


namespace OblaRo.Graphics.Media;


/// <summary>
/// The resource identity a binding requests. This is the per-binding request set.
/// </summary>
public sealed record BindingKey(
      MediaDescriptor Descriptor
    , ResourceKind Kind
    , BindingContinuityMode ContinuityMode
    , SizeI? KnownOutputResolution = null
    );
