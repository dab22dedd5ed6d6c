/*
 * Describes a SKU: its name, description, theme, built-in and user-grantable features, and a hook
 * that applies its default settings. AllUserGrantableFeatures lists every Feature except licensing
 * providers.
 */
using OblaRo.Settings;

namespace OblaRo;

public interface ISkuInfo
{
    static IReadOnlyList<Feature> AllUserGrantableFeatures { get; } 
        = Enum.GetValues<Feature>()
              .Where(f => !f.ToString().StartsWith("Licensing_Provider_", StringComparison.Ordinal))
              .ToList();
    
    void SetSkuDefaults(IAppSettings appSettings);
    
    Sku Sku { get; }
    
    IReadOnlyList<Feature> Features { get; }
    
    IReadOnlyList<Feature> UserGrantableFeatures { get; }
    
    string DefaultThemeId { get; }
    
    string AppName { get; }
    
    string AppDescription { get; }
}
