/*
 * Maps ModelViewerSettings to an XML form and back: background, environment, render quality and a
 * set of Custom rendering flags. CopyTo applies each value only when present, and the custom
 * environment travels as a bare string rather than a ValueDto.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Settings;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Dto.Settings;

[XmlType("ModelViewerSettings")]
public class ModelViewerSettingsDto : DataTransferObject<ModelViewerSettings>
{
    public ModelViewerSettingsDto() { }

    public ModelViewerSettingsDto(ModelViewerSettings s)
    {
        this.BackgroundColor = Dto.Create(s.BackgroundColor);
        this.IsBackgroundVisible = Dto.Create(s.IsBackgroundVisible);
        this.Environment = Dto.Create(s.Environment);
        // Copied as is, so a null source value leaves the property null and no element is written
        // for it.
        this.CustomEnvironment = s.CustomEnvironment;
        this.RenderQuality = Dto.Create(s.RenderQuality);
        this.CustomShadows = Dto.Create(s.CustomShadows);
        this.CustomReflections = Dto.Create(s.CustomReflections);
        this.CustomBloom = Dto.Create(s.CustomBloom);
        this.CustomFullResolution = Dto.Create(s.CustomFullResolution);
        this.CustomAntiAliasing = Dto.Create(s.CustomAntiAliasing);
    }

    public override void CopyTo(ModelViewerSettings destination, bool deepCopy = false)
    {
        if (this.BackgroundColor.TryGetValue(out var backgroundColor))
            destination.BackgroundColor = backgroundColor;

        if (this.IsBackgroundVisible.TryGetValue(out var isBackgroundVisible))
            destination.IsBackgroundVisible = isBackgroundVisible;

        if (this.Environment.TryGetValue(out var environment))
            destination.Environment = environment;

        // A null string means the element was absent. An empty string is still copied, unlike the
        // string checks in ProxySettingsDto.
        if (this.CustomEnvironment != null)
            destination.CustomEnvironment = this.CustomEnvironment;

        // CopyTo does not relate RenderQuality to the Custom flags that follow; each one is copied
        // on its own when present.
        if (this.RenderQuality.TryGetValue(out var renderQuality))
            destination.RenderQuality = renderQuality;

        if (this.CustomShadows.TryGetValue(out var customShadows))
            destination.CustomShadows = customShadows;

        if (this.CustomReflections.TryGetValue(out var customReflections))
            destination.CustomReflections = customReflections;

        if (this.CustomBloom.TryGetValue(out var customBloom))
            destination.CustomBloom = customBloom;

        if (this.CustomFullResolution.TryGetValue(out var customFullResolution))
            destination.CustomFullResolution = customFullResolution;

        if (this.CustomAntiAliasing.TryGetValue(out var customAntiAliasing))
            destination.CustomAntiAliasing = customAntiAliasing;
    }

    public ValueDto<Color> BackgroundColor { get; set; }
    public ValueDto<bool> IsBackgroundVisible { get; set; }
    public ValueDto<ModelEnvironment> Environment { get; set; }
    /// <summary>
    /// Because this is a plain string, the null check in CopyTo takes the place of TryGetValue.
    /// </summary>
    public string CustomEnvironment { get; set; }
    public ValueDto<ModelRenderQuality> RenderQuality { get; set; }
    public ValueDto<bool> CustomShadows { get; set; }
    public ValueDto<bool> CustomReflections { get; set; }
    public ValueDto<bool> CustomBloom { get; set; }
    public ValueDto<bool> CustomFullResolution { get; set; }
    public ValueDto<bool> CustomAntiAliasing { get; set; }
}
