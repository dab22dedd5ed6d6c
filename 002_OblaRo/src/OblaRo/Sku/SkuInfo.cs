using OblaRo.Settings;

namespace OblaRo.Sku;

/// <summary>
/// The edition the Windows program starts as: the retail SKU, licensed through the Solo online and
/// offline providers (the licence service's default and offline providers), with the choice of the
/// UI themes the program ships, presenting through the Obsidian composition its views are built for.
/// </summary>
public sealed class SkuInfo : ISkuInfo
{
    /// <summary>
    /// The retail edition keeps the settings' own defaults.
    /// </summary>
    public void SetSkuDefaults(IAppSettings appSettings)
    {
    }

    public Settings.Sku Sku => Constants.RetailSku;

    public IReadOnlyList<Feature> Features { get; } =
    [
        Feature.Obsidian,
        Feature.Licensing_Provider_SoloOnline,
        Feature.Licensing_Provider_SoloOffline,
        Feature.UI_Themes
    ];

    /// <summary>
    /// Feature flags may add any feature but a licensing provider.
    /// </summary>
    public IReadOnlyList<Feature> UserGrantableFeatures => ISkuInfo.AllUserGrantableFeatures;

    public string DefaultThemeId => Constants.DefaultUIThemeId;

    public string AppName => "OblaRo";

    public string AppDescription => "Trial-presentation software";
}
