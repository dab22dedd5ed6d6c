/*
 * Maps ImageWriterSettings to an XML form and back. Labels go through LabelFieldDto and the other
 * values through ValueDto wrappers, and CopyTo assigns only the wrappers that yield a value.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto.Settings;

[XmlType("ImageWriterSettings")]
public class ImageWriterSettingsDto : DataTransferObject<ImageWriterSettings>
{
    public ImageWriterSettingsDto() { }

    public ImageWriterSettingsDto(ImageWriterSettings s)
    {
        this.Labels = s.Labels.SelectToArray(l => new LabelFieldDto(l));
        // UsePresentationBackground travels beside BackgroundColor, but each is written back on
        // its own, so a file may set either one without the other.
        this.BackgroundColor = Dto.Create(s.BackgroundColor);
        this.UsePresentationBackground = Dto.Create(s.UsePresentationBackground);
        this.LabelColor = Dto.Create(s.LabelColor);
        this.Aspect = Dto.Create(s.Aspect);
        this.Scale = Dto.Create(s.Scale);
    }

    public override void CopyTo(ImageWriterSettings destination, bool deepCopy = false)
    {
        // When conversion succeeds, the destination's whole label list is replaced by assignment
        // rather than filled through SetItems as the other settings DTOs do; otherwise the
        // existing labels stay.
        if (this.Labels.TryCreateEach(out var labels))
            destination.Labels = labels;

        if (this.BackgroundColor.TryGetValue(out var backgroundColor))
            destination.BackgroundColor = backgroundColor;

        if (this.UsePresentationBackground.TryGetValue(out var usePresentationBackground))
            destination.UsePresentationBackground = usePresentationBackground;

        if (this.LabelColor.TryGetValue(out var labelColor))
            destination.LabelColor = labelColor;

        if (this.Aspect.TryGetValue(out var aspect))
            destination.Aspect = aspect;

        if (this.Scale.TryGetValue(out var scale))
            destination.Scale = scale;
    }

    public LabelFieldDto[] Labels { get; set; }
    public ValueDto<Color> BackgroundColor { get; set; }
    public ValueDto<bool> UsePresentationBackground { get; set; }
    public ValueDto<Color> LabelColor { get; set; }
    public ValueDto<float> Scale { get; set; }
    public ValueDto<Aspect> Aspect { get; set; }
}
