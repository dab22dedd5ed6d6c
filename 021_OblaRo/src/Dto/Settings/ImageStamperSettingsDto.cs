/*
 * Carries image stamper settings to and from XML: the constructor wraps each setting of an
 * ImageStamperSettings, and CopyTo writes back only the wrappers that yield a value. Settings
 * absent from the file therefore keep their current values in the destination. Colors can arrive
 * either as CustomColors or as Colors, and the constructor fills only CustomColors.
 */
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Collections;

namespace OblaRo.Dto.Settings;

[XmlType("ImageStamperSettings")]
public class ImageStamperSettingsDto : DataTransferObject<ImageStamperSettings>
{
    public ImageStamperSettingsDto() { }

    public ImageStamperSettingsDto(ImageStamperSettings s)
    {
        this.RemovePdfAnnotations = Dto.Create(s.RemovePdfAnnotations);
        this.CreateBackupBeforeStamping = Dto.Create(s.CreateBackupBeforeStamping);
        this.RasterizeDpi = Dto.Create(s.RasterizeDpi);

        // With no custom colors the array stays null, so no CustomColors element is written.
        if (s.Colors.CustomColors.Any())
        {
            this.CustomColors = s.Colors.CustomColors.SelectToArray(
                c => Dto.Create<Color>(c));
        }

        this.ExhibitStickerTemplates = OptionDto.CreateEach(s.ExhibitStickerTemplates,
            t => new AnnotationSettingsDto(t));
    }

    public override void CopyTo(ImageStamperSettings destination, bool deepCopy = false)
    {
        if (this.RasterizeDpi.TryGetValue(out var rasterizeDpi))
            destination.RasterizeDpi = rasterizeDpi;

        if (this.RemovePdfAnnotations.TryGetValue(out var removePdfAnnotations))
            destination.RemovePdfAnnotations = removePdfAnnotations;

        if (this.CreateBackupBeforeStamping.TryGetValue(out var createBackup))
            destination.CreateBackupBeforeStamping = createBackup;

        // CustomColors takes precedence, and Colors is read only when CustomColors yields nothing;
        // entries equal to the destination's defaults are then dropped. For example, Colors
        // holding red and blue, with red among the defaults, leaves blue as the only custom color.
        if (this.CustomColors.TryGetValues(out var customColors))
        {
            destination.Colors.CustomColors.SetItems(customColors);
        }
        else if (this.Colors.TryGetValues(out var colors) && colors.Count > 0)
        {
            var defaults = destination.Colors.Defaults;
            destination.Colors.CustomColors.SetItems(colors.Where(c => !defaults.Contains(c)).ToReadOnly());
        }

        // The two nulls fill the slots where ImportSettingsDto passes its setter and match
        // lambdas, so here no option is singled out.
        if (OptionDto.TryCreateEach<AnnotationSettingsDto, ExhibitStickerSettings>(
            this.ExhibitStickerTemplates, out var exhibits, null, null))
        {
            destination.ExhibitStickerTemplates.SetOptions(exhibits);
        }
    }

    public ValueDto<int> RasterizeDpi { get; set; }
    public ValueDto<bool> RemovePdfAnnotations { get; set; }
    public ValueDto<bool> CreateBackupBeforeStamping { get; set; }

    [XmlArrayItem("Color")]
    public ValueDto<Color>[] Colors { get; set; }

    [XmlArrayItem("Color")]
    public ValueDto<Color>[] CustomColors { get; set; }

    [XmlArrayItem("ExhibitStickerTemplate")]
    public OptionDto<AnnotationSettingsDto>[] ExhibitStickerTemplates { get; set; }
}
