namespace OblaRo.Media;

/// <summary>Parameters for turning an imageable file (a page or image) into image media.</summary>
public class ImageParameters : MediaParameters, IImageParameters
{
    /// <param name="source">The file the image is made from.</param>
    /// <param name="desiredVerticalResolution">The vertical resolution wanted, 4096 when none is given.</param>
    public ImageParameters(IImageableFile source, int desiredVerticalResolution = Constants.MediaMaxVerticalResolutionDefault)
        : base(source, desiredVerticalResolution)
    {
    }

    public new IImageableFile Source => (IImageableFile)base.Source;

    /// <summary>Stamps of this name are left off the image; null leaves every stamp on.</summary>
    public string? SuppressStampsWithName { get; set; }

    public override void CopyTo(MediaParameters destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is ImageParameters imageParameters)
            imageParameters.SuppressStampsWithName = SuppressStampsWithName;
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
        => base.IsEquivalent(other, tolerance)
            && other is ImageParameters that
            && that.SuppressStampsWithName == SuppressStampsWithName;

    public override MediaParameters CloneEmpty() => new ImageParameters(Source, DesiredVerticalResolution);
}
