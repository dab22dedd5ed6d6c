/*
 * Holds process-wide application state as static properties, and listeners observe them through
 * StaticPropertyChanged. Init stores the SKU description and builds the active feature list from
 * it. SetFeatureFlags can later merge textual flags into that list, and the private Features
 * setter then recomputes all the cached HasFeature_* booleans in one pass. Most setters raise the
 * event only when PropertyHelper.Set returns true, and several also raise the names of derived
 * properties that read the changed value. Version and Platform are fixed once by the static
 * constructor, while the support-site URL is resolved again on each read.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo;

/// <summary>
/// Static, so every value is shared by the whole process: there is no instance to reset, and any
/// change is seen by all later readers.
/// </summary>
public static class Globals
{
    #region Events

    /// <summary>
    /// Raised with typeof(Globals) as sender and a property name; because the event is static,
    /// handlers stay attached until they are removed explicitly.
    /// </summary>
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    #endregion
    
    /// <summary>
    /// Runs once before first access, and Platform and Version are get-only, so both stay fixed for
    /// the life of the process.
    /// </summary>
    static Globals()
    {
        Platform = PlatformInfo.Current;

        if (OperatingSystem.IsBrowser())
        {
            // Version.Build is -1 when the assembly version has no build part, so Math.Max clamps
            // it to 0; for example 1.4 becomes 1.4.0, and a missing version falls back to 0.0.0.
            var asm = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            Version = new Version(asm.Major, asm.Minor, Math.Max(asm.Build, 0));
        }
        else
        {
            // Outside the browser, the product version parts from the file's version resource are
            // used instead of the assembly version.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            Version = new Version(fileVersionInfo.ProductMajorPart, fileVersionInfo.ProductMinorPart, fileVersionInfo.ProductBuildPart);
        }
    }

    /// <summary>
    /// Until this runs, _skuInfo is null, the SKU-derived properties return empty or default
    /// values, and Features is empty. SetFeatureFlags with no flags makes Features a copy of the
    /// SKU's own list, less telemetry when LaunchOptions disables it, so LaunchOptions must be
    /// assigned before this call for that removal to apply.
    /// </summary>
    public static void Init(ISkuInfo sku, [SuppressMessage("ReSharper", "FlagArgument")] bool isPublic)
    {
        _skuInfo = sku;
        IsPublic = isPublic;
        SetFeatureFlags([]);
    }

    /// <summary>
    /// Does nothing before Init, since _skuInfo is still null.
    /// </summary>
    public static void SetSkuDefaults(IAppSettings appSettings)
        => _skuInfo?.SetSkuDefaults(appSettings);
    
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument; passing a name explicitly notifies a dependent property instead.
    /// </summary>
    static void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => StaticPropertyChanged?.Invoke(typeof(Globals), new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// This and the next three properties read through to the SKU and fall back to an empty or
    /// default value when Init has not run.
    /// </summary>
    public static Sku Sku => _skuInfo?.Sku ?? Sku.Empty;
    
    public static string AppName => _skuInfo?.AppName ?? string.Empty;
    
    public static string AppDescription => _skuInfo?.AppDescription ?? string.Empty;
    
    public static string DefaultThemeId => _skuInfo?.DefaultThemeId ?? Constants.DefaultUIThemeId;
    
    public static bool HasAdmittedExhibits
    {
        get => _hasAdmittedExhibits;
        set
        {
            // The setter pattern used throughout: the event is raised, with this property's name
            // through CallerMemberName, only when PropertyHelper.Set returns true.
            if (PropertyHelper.Set(ref _hasAdmittedExhibits, value))
                OnPropertyChanged();
        }
    }
    
    public static bool IsPublic
    {
        get => _isPublic;
        set
        {
            if (PropertyHelper.Set(ref _isPublic, value))
                OnPropertyChanged();
        }
    }
    
    public static Encoding DefaultEncoding
    {
        get => _defaultEncoding;
        set
        {
            if (PropertyHelper.Set(ref _defaultEncoding, value))
                OnPropertyChanged();
        }
    }

    public static string LicenseeName
    {
        get => _licenseeName;
        set
        {
            if (PropertyHelper.Set(ref _licenseeName, value))
                OnPropertyChanged();
        }
    }
    
    /// <summary>
    /// Get-only and not assigned in the static constructor, so it stays empty.
    /// </summary>
    public static string VersionSuffix { get; } = string.Empty;
    
    /// <summary>
    /// Allows launching of tailored OblaRo functionality taking one-time one-off conditions into account. This can be useful for debugging features, providing sub-tool functionality, and saving the user from having to enable/disable features in the settings in order to accomplish some ancillary objective.
    /// </summary>
    /// <remarks>For example, launching OblaRo may save the user from opening the telemetry settings, disabling all telemetry, and restarting OblaRo just so they can take a screenshot.</remarks>
    public static LaunchOptions LaunchOptions
    {
        // No change event is raised here, and Features is not recomputed when this changes; the
        // telemetry check only runs inside SetFeatureFlags.
        get => _launchOptions;
        // Null is normalized to LaunchOptions.None, so readers such as SetFeatureFlags can
        // dereference it without a null check.
        set => _launchOptions = value ?? LaunchOptions.None;
    }
    
    public static UserInterfaceState UserInterfaceState
    {
        get => _userInterfaceState;
        // Null becomes a fresh instance; like LaunchOptions, this raises no change event.
        set => _userInterfaceState = value ?? new UserInterfaceState();
    }
    
    public static bool SuppressSystemInfo
    {
        get => _suppressSysInfo;
        set
        {
            if (PropertyHelper.Set(ref _suppressSysInfo, value))
                OnPropertyChanged();
        }
    }
    
    public static Version Version { get; }
    
    /// <summary>
    /// Starts from a copy of the SKU's features and applies each flag in order, so later flags win:
    /// '+Name' or a bare 'Name' adds a feature, and '-Name' removes it. Dots stand in for
    /// underscores and parsing ignores case, so '-telemetry.feedback' removes
    /// Feature.Telemetry_Feedback, and '+Models' followed by '-Models' leaves Models out.
    /// </summary>
    public static void SetFeatureFlags(IReadOnlyList<string> flags)
    {
        // Drops flags that already contain an underscore and any flag naming a Licensing_Provider_
        // feature, so licensing providers can only come from the SKU;
        // 'Licensing.Provider.SoloOnline' and 'Models_X' are both filtered out here.
        var flagsFeatureFlags = flags.Where(f => !f.Contains('_') && 
                                                 !f.TrimStart('+', '-')
                                                   .Replace('.', '_')
                                                   .StartsWith(@"Licensing_Provider_"));

        // ToList makes a copy, so the edits below never touch the SKU's own list; with no SKU the
        // list starts empty.
        var featureList = _skuInfo?.Features.ToList() ?? [];
        
        foreach (var ff in flagsFeatureFlags)
        {
            var add = !ff.StartsWith('-');
            
            // Names that are not Feature members fail to parse and are skipped without error.
            if (!Enum.TryParse(ff.TrimStart('+', '-').Replace('.', '_'), true, out Feature f))
                continue;
            
            if (add)
            {
                // Additions are limited to features the SKU lists or lets users grant. Removals
                // have no such check, so a flag can remove a feature the SKU ships with.
                if (!SkuCanGrantFeature(f))
                    continue;
                
                // Keeps the list free of duplicates.
                if (featureList.Contains(f))
                    continue;
                
                featureList.Add(f);
            }
            else
            {
                // Removing a feature that is not in the list leaves the list unchanged.
                featureList.Remove(f);
            }
        }
        
        // Applied after the flags, so a '+Telemetry.Diagnostic' flag cannot re-enable telemetry
        // when the launch options disable it.
        if (LaunchOptions.IsTelemetryDisabled)
        {
            featureList.RemoveAll(f 
                => f == Feature.Telemetry_Diagnostic 
                || f == Feature.Telemetry_ErrorReporting 
                || f == Feature.Telemetry_Feedback);
        }
        
        // Assigning through the private setter refreshes every cached HasFeature_* value that the
        // setter computes.
        Features = featureList;
    }

    /// <summary>
    /// Searches the current merged list, not the SKU's list.
    /// </summary>
    public static bool HasFeature(Feature feature)
        => Features.Contains(feature);
    
    /// <summary>
    /// Ignores flags and reports only what the SKU ships with; returns false before Init.
    /// </summary>
    public static bool SkuHasFeature(Feature feature)
        => _skuInfo?.Features.Contains(feature) == true;
    
    /// <summary>
    /// With no SKU every feature counts as grantable, so a SetFeatureFlags call made before Init
    /// can add any feature.
    /// </summary>
    public static bool SkuCanGrantFeature(Feature feature)
        => _skuInfo is null 
        || _skuInfo.Features.Contains(feature) 
        || _skuInfo.UserGrantableFeatures.Contains(feature);

    /// <summary>
    /// These wrappers are evaluated on each read and raise no change events.
    /// </summary>
    public static bool CanGrantFeature_Models => SkuCanGrantFeature(Feature.Models);
    
    public static bool CanGrantFeature_Extensions => SkuCanGrantFeature(Feature.Extensions);
    public static bool CanGrantFeature_Extensions_Mcp => SkuCanGrantFeature(Feature.Extensions_Mcp);

    public static bool CanGrantFeature_Timelines => SkuCanGrantFeature(Feature.Timelines);

    /// <summary>
    /// The cache updates below run after every assignment, even when PropertyHelper.Set reports no
    /// change; each cached property raises its own event only if its value flips.
    /// </summary>
    public static IReadOnlyList<Feature> Features
    {
        get => _features;
        private set
        {
            if (PropertyHelper.Set(ref _features, value))
                OnPropertyChanged();
            
            // Each line here reads the newly assigned _features, and their order sets the order in
            // which events are raised.
            HasFeature_Contact_Online = HasFeature(Feature.Contact_Online);
            // Either the dynamic or the static help-link feature turns on online help links.
            HasFeature_HelpLinks_Online = HasFeature(Feature.HelpLinks_OnlineDynamic) 
                                       || HasFeature(Feature.HelpLinks_OnlineStatic);
            // Only the SoloOnline provider feeds this AnyOnline cache.
            HasFeature_Licensing_Provider_AnyOnline = HasFeature(Feature.Licensing_Provider_SoloOnline);
            HasFeature_Licensing_ShowLicensee = HasFeature(Feature.Licensing_ShowLicensee);
            HasFeature_Models = HasFeature(Feature.Models);
            HasFeature_SnappyHighlights = HasFeature(Feature.SnappyHighlights);
            HasFeature_Obsidian = HasFeature(Feature.Obsidian);
            HasFeature_Extensions = HasFeature(Feature.Extensions);
            // MCP also needs Extensions, so a list that has Extensions_Mcp but not Extensions
            // gives false.
            HasFeature_Extensions_Mcp = HasFeature(Feature.Extensions) && HasFeature(Feature.Extensions_Mcp);
            HasFeature_PointerEffects_Magnifier_GlassAppearance = HasFeature(Feature.PointerEffects_Magnifier_GlassAppearance);
            HasFeature_ProSync = HasFeature(Feature.ProSync);
            HasFeature_ProSync_QCTool = HasFeature(Feature.ProSync_QCTool);
            HasFeature_ProSync_AdvancedSettings = HasFeature(Feature.ProSync_AdvancedSettings);
            HasFeature_ProSync_Queue = HasFeature(Feature.ProSync_Queue);
            HasFeature_UnifiedSearch = HasFeature(Feature.UnifiedSearch);
            HasFeature_UnifiedSearch_HelpIndex = HasFeature(Feature.UnifiedSearch_HelpIndex);
            HasFeature_UnifiedSearch_Suggestions = HasFeature(Feature.UnifiedSearch_Suggestions);
            HasFeature_Telemetry_Diagnostic = HasFeature(Feature.Telemetry_Diagnostic);
            HasFeature_Telemetry_ErrorReporting = HasFeature(Feature.Telemetry_ErrorReporting);
            HasFeature_Telemetry_Feedback = HasFeature(Feature.Telemetry_Feedback);
            HasFeature_Timelines = HasFeature(Feature.Timelines);
            HasFeature_Transcripts_Rosetta = HasFeature(Feature.Transcripts_Rosetta);
            HasFeature_UI_Themes = HasFeature(Feature.UI_Themes);
            HasFeature_UI_Themes_DarkModeToggle = HasFeature(Feature.UI_Themes_DarkModeToggle);
            HasFeature_Updates_Online = HasFeature(Feature.Updates_Online);
        }
    }

    /// <summary>
    /// Each HasFeature_* property like this one has a private setter, so only this class can assign
    /// the cached value.
    /// </summary>
    public static bool HasFeature_UI_Themes
    {
        get => _hasFeature_UI_Themes;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_UI_Themes, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Transcripts_Autosave
    {
        get => _hasFeature_Transcripts_Autosave;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Autosave, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Extensions
    {
        get => _hasFeature_Extensions;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Extensions, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Extensions_Mcp
    {
        get => _hasFeature_Extensions_Mcp;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Extensions_Mcp, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_UnifiedSearch
    {
        get => _hasFeature_UnifiedSearch;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_UnifiedSearch, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_UnifiedSearch_HelpIndex
    {
        get => _hasFeature_UnifiedSearch_HelpIndex;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_UnifiedSearch_HelpIndex, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_UnifiedSearch_Suggestions
    {
        get => _hasFeature_UnifiedSearch_Suggestions;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_UnifiedSearch_Suggestions, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Transcripts_Rosetta
    {
        get => _hasFeature_Transcripts_Rosetta;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Rosetta, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_ProSync
    {
        get => _hasFeature_ProSync;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_ProSync, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_ProSync_QCTool
    {
        get => _hasFeature_ProSync_QCTool;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_ProSync_QCTool, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_ProSync_FreeCredits
    {
        get => _hasFeature_ProSync_FreeCredits;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_ProSync_FreeCredits, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_ProSync_PurchaseCredits
    {
        get => _hasFeature_ProSync_PurchaseCredits;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_ProSync_PurchaseCredits, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_ProSync_AdvancedSettings
    {
        get => _hasFeature_ProSync_AdvancedSettings;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_ProSync_AdvancedSettings, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_ProSync_Queue
    {
        get => _hasFeature_ProSync_Queue;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_ProSync_Queue, value))
                OnPropertyChanged();
        }
    }

    // Task-local override: when non-null, HasFeature_Obsidian returns this instead of the
    // feature-flag value, without mutating the global `Features` list. AsyncLocal<T> flows
    // through awaits; disposing the returned token clears the override.
    static AsyncLocal<bool?>? _hasFeatureObsidianOverride;

    public static bool HasFeature_Obsidian
    {
        // The override applies only to this getter: it bypasses the cache without raising
        // StaticPropertyChanged, and the Features setter keeps updating _HasFeature_Obsidian
        // underneath it. A null Value, meaning no override or a disposed scope, falls back to the
        // cache.
        get => _hasFeatureObsidianOverride?.Value ?? _HasFeature_Obsidian;
        private set
        {
            if (PropertyHelper.Set(ref _HasFeature_Obsidian, value))
                OnPropertyChanged();
        }
    }

    /// <summary>
    /// LazyInitializer creates the shared AsyncLocal slot once, even when first calls run
    /// concurrently. The value set here belongs to the current execution context and to the async
    /// work that flows from it.
    /// </summary>
    internal static IDisposable OverrideObsidianFeature(bool value)
    {
        var slot = LazyInitializer.EnsureInitialized(ref _hasFeatureObsidianOverride);
        slot.Value = value;
        return new ObsidianFeatureOverrideScope(slot);
    }

    /// <summary>
    /// Dispose clears the slot rather than restoring an earlier value, so after an inner scope is
    /// disposed the flag reads the cached value, even if an outer override is still open.
    /// </summary>
    sealed class ObsidianFeatureOverrideScope(AsyncLocal<bool?> slot) : IDisposable
    {
        public void Dispose() => slot.Value = null;
    }
    
    public static bool HasFeature_HelpLinks_Online
    {
        get => _hasFeature_HelpLinksOnline;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_HelpLinksOnline, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Contact_Online
    {
        get => _hasFeature_ContactOnline;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_ContactOnline, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Updates_Online
    {
        get => _hasFeature_UpdateOnline;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_UpdateOnline, value))
                OnPropertyChanged();
        }
    }

    public static bool HasFeature_Models
    {
        get => _hasFeature_Models;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Models, value))
                OnPropertyChanged();
        }
    }

    public static bool HasFeature_SnappyHighlights
    {
        get => _hasFeature_SnappyHighlights;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_SnappyHighlights, value))
                OnPropertyChanged();
        }
    }

    public static bool HasFeature_PointerEffects_Magnifier_GlassAppearance
    {
        get => _hasFeature_PointerEffects_Magnifier_GlassAppearance;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_PointerEffects_Magnifier_GlassAppearance, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Timelines
    {
        get => _hasFeature_Timelines;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Timelines, value))
                OnPropertyChanged();
        }
    }
    
    /// <summary>
    /// Computed on each read; the three telemetry setters raise this name when they change, which
    /// is how listeners learn of updates.
    /// </summary>
    public static bool HasFeature_Telemetry_Any =>
        HasFeature_Telemetry_Diagnostic || 
        HasFeature_Telemetry_ErrorReporting || 
        HasFeature_Telemetry_Feedback;
    
    /// <summary>
    /// Raises the aggregate HasFeature_Telemetry_Any before its own name; the next two telemetry
    /// properties do the same.
    /// </summary>
    public static bool HasFeature_Telemetry_Diagnostic
    {
        get => _hasFeature_Telemetry_Diagnostic;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Telemetry_Diagnostic, value))
            {
                OnPropertyChanged(nameof(HasFeature_Telemetry_Any));
                OnPropertyChanged();
            }
        }
    }

    
    public static bool HasFeature_Telemetry_ErrorReporting
    {
        get => _hasFeature_Telemetry_ErrorReporting;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Telemetry_ErrorReporting, value))
            {
                OnPropertyChanged(nameof(HasFeature_Telemetry_Any));
                OnPropertyChanged();
            }
        }
    }

    
    public static bool HasFeature_Telemetry_Feedback
    {
        get => _hasFeature_Telemetry_Feedback;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Telemetry_Feedback, value))
            {
                OnPropertyChanged(nameof(HasFeature_Telemetry_Any));
                OnPropertyChanged();
            }
        }
    }

    
    public static bool HasFeature_Licensing_ShowLicensee
    {
        get => _hasFeature_Licensing_Show_Licensee;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Licensing_Show_Licensee, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_Licensing_Provider_AnyOnline
    {
        get => _hasFeature_Licensing_Provider_AnyOnline;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Licensing_Provider_AnyOnline, value))
                OnPropertyChanged();
        }
    }
    
    public static bool HasFeature_UI_Themes_DarkModeToggle
    {
        get => _hasFeature_UI_Themes_Toggle;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_UI_Themes_Toggle, value))
                OnPropertyChanged();
        }
    }

    /// <summary>
    /// Chosen by the runtime operating system rather than the target one.
    /// </summary>
    public static string AltKeyCaption => IsPlatformRuntimeMacOs ? "Option" : "Alt";
    
    /// <summary>
    /// When the value changes, UIScaleInverse is raised first and then UIScale, both by explicit
    /// name.
    /// </summary>
    public static float UIScale
    {
        get => _uiScale;
        set
        {
            if (PropertyHelper.Set(ref _uiScale, value))
            {
                OnPropertyChanged(nameof(UIScaleInverse));
                OnPropertyChanged(nameof(UIScale));
            }
        }
    }

    /// <summary>
    /// For example, UIScale 2 gives 0.5 and 1.25 gives 0.8, while a scale treated as equivalent to
    /// zero gives 1 instead of dividing by zero.
    /// </summary>
    public static float UIScaleInverse => UIScale.IsEquivalent(0.0f) ? 1.0f : 1.0f / UIScale;
    
    /// <summary>
    /// Default support site base URL, used when <see cref="SupportSiteUrlSetting"/> does not
    /// resolve to a valid URL.
    /// </summary>
    public const string DefaultSupportSiteUrl = "https://support-site.example";

    /// <summary>
    /// Keeps the text as the user typed it and is never null; it is resolved again on each
    /// SupportSiteUrl read.
    /// </summary>
    private static string _supportSiteUrlSetting = "";

    /// <summary>
    /// User-provided hostname for the support site. Resolved through
    /// <see cref="ResolveSupportSiteUrl"/> to the final base URL.
    /// </summary>
    public static string SupportSiteUrlSetting
    {
        get => _supportSiteUrlSetting;
        set
        {
            // Null is stored as an empty string, which makes SupportSiteUrl fall back to
            // DefaultSupportSiteUrl.
            if (PropertyHelper.Set(ref _supportSiteUrlSetting, value ?? ""))
            {
                OnPropertyChanged();
                OnPropertyChanged(nameof(SupportSiteUrl));
            }
        }
    }

    /// <summary>
    /// Final support-site base URL after merging <see cref="SupportSiteUrlSetting"/> with
    /// <see cref="DefaultSupportSiteUrl"/>. See <see cref="ResolveSupportSiteUrl"/> for the merge rules.
    /// </summary>
    public static string SupportSiteUrl
        => ResolveSupportSiteUrl(_supportSiteUrlSetting) ?? DefaultSupportSiteUrl;

    /// <summary>
    /// Resolves a user-provided hostname. Accepts a bare hostname (prepended with
    /// <c>https://</c>), a scheme+host URL, or any URL whose path/query is ignored — only
    /// scheme and authority are returned. Returns <see langword="null"/> for empty/whitespace
    /// input or anything that doesn't parse as an absolute http/https URL. Trims whitespace
    /// before resolving.
    /// </summary>
    public static string? ResolveSupportSiteUrl(string? setting)
    {
        var trimmed = setting?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;

        var candidate = trimmed.Contains("://", StringComparison.Ordinal)
            ? trimmed
            : "https://" + trimmed;

        // && binds tighter than ||, so the test reads: parsing failed, or the scheme is neither
        // http nor https, or the host is empty.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host))
            return null;

        // Keeps the scheme, any user info, the host and the port, and drops the path, query and
        // fragment.
        return uri.GetLeftPart(UriPartial.Authority);
    }
    
    /// <summary>
    /// Also raises the two Can* properties that combine this setting with feature caches.
    /// </summary>
    public static bool ShowOnlineHelpLinks
    {
        get => _showOnlineHelpLinks;
        set
        {
            if (PropertyHelper.Set(ref _showOnlineHelpLinks, value))
            {
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanShowOnlineHelpLinks));
                OnPropertyChanged(nameof(CanSearchOnlineHelp));
            }
        }
    }
    
    /// <summary>
    /// True if either online help route exists, whatever the user chose for ShowOnlineHelpLinks.
    /// </summary>
    public static bool HasFeature_OnlineHelp => HasFeature_HelpLinks_Online || HasFeature_UnifiedSearch_HelpIndex;
    
    public static bool CanShowOnlineHelpLinks => 
        HasFeature_HelpLinks_Online && 
        ShowOnlineHelpLinks;
    
    public static bool CanSearchOnlineHelp => 
        HasFeature_UnifiedSearch_HelpIndex &&
        ShowOnlineHelpLinks;
    
    /// <summary>
    /// Also raises CanSendFeedback and CanReportErrors, which combine this setting with the
    /// telemetry feature caches.
    /// </summary>
    public static bool ShowFeedbackOptions
    {
        get => _showFeedbackOptions;
        set
        {
            if (PropertyHelper.Set(ref _showFeedbackOptions, value))
            {
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSendFeedback));
                OnPropertyChanged(nameof(CanReportErrors));
                
            }
        }
    }
    
    /// <summary>
    /// Computed on each read and raises no change event of its own.
    /// </summary>
    public static bool HasFeature_Telemetry_UserReports =>
        HasFeature_Telemetry_Feedback ||
        HasFeature_Telemetry_ErrorReporting;
    
    public static bool CanSendFeedback => 
        HasFeature_Telemetry_Feedback && 
        ShowFeedbackOptions;

    public static bool CanReportErrors =>
        HasFeature_Telemetry_ErrorReporting &&
        ShowFeedbackOptions;


    public static bool IsFullKeyboardNavigationEnabled
    {
        get => _isFullKeyboardNavigationEnabled;
        set
        {
            if (PropertyHelper.Set(ref _isFullKeyboardNavigationEnabled, value))
                OnPropertyChanged();
        }
    }
    
    public static bool ShowWindowControls
    {
        get => _showWindowControls;
        set
        {
            if (PropertyHelper.Set(ref _showWindowControls, value))
                OnPropertyChanged();
        }
    }
    
    public static bool ShowMenuBarInMainView
    {
        get => _showMenuBarInMainView;
        set
        {
            if (PropertyHelper.Set(ref _showMenuBarInMainView, value))
                OnPropertyChanged();
        }
    }
    
    /// <summary>
    /// Raises both alignment booleans before its own name; any value other than Left or Center
    /// makes both of them false.
    /// </summary>
    public static TextAlign WindowCaptionAlignment
    {
        get => _windowCaptionAlignment;
        set
        {
            if (PropertyHelper.Set(ref _windowCaptionAlignment, value))
            {
                OnPropertyChanged(nameof(IsWindowCaptionAlignmentLeft));
                OnPropertyChanged(nameof(IsWindowCaptionAlignmentCenter));
                OnPropertyChanged();
            }
        }
    }
    
    public static bool IsWindowCaptionAlignmentLeft => WindowCaptionAlignment == TextAlign.Left;
    public static bool IsWindowCaptionAlignmentCenter => WindowCaptionAlignment == TextAlign.Center;

    /// <summary>
    /// Set once in the static constructor from PlatformInfo.Current.
    /// </summary>
    public static PlatformInfo Platform { get; }

    /// <summary>
    /// These four checks read the build target and the running system separately, and the two can
    /// differ.
    /// </summary>
    public static bool IsPlatformTargetMacOs => Platform.Target.IsMacOs;
    public static bool IsPlatformTargetWindows => Platform.Target.IsWindows;
    public static bool IsPlatformRuntimeMacOs => Platform.Runtime.IsMacOs;
    public static bool IsPlatformRuntimeWindows => Platform.Runtime.IsWindows;

    public static bool IsUISingleThreadedOnly => Platform.Runtime.IsAvaloniaXpf;
    
    /// <summary>
    /// Null until Init runs; every SKU-derived member checks for null before using it.
    /// </summary>
    private static ISkuInfo? _skuInfo;
    
    private static bool _isPublic = false;

    private static bool _hasAdmittedExhibits = false;
    
    private static Encoding _defaultEncoding = Encoding.UTF8;
    
    private static string _licenseeName = string.Empty;
    
    private static bool _suppressSysInfo = false;

    private static LaunchOptions _launchOptions = LaunchOptions.None;

    private static UserInterfaceState _userInterfaceState = new();

    /// <summary>
    /// Starts empty, so every feature check is false until Init calls SetFeatureFlags.
    /// </summary>
    private static IReadOnlyList<Feature> _features = [];

    private static bool _hasFeature_ContactOnline = false;

    private static bool _hasFeature_HelpLinksOnline = false;

    private static bool _hasFeature_Licensing_Provider_AnyOnline = false;
    
    private static bool _hasFeature_Licensing_Show_Licensee = false;

    private static bool _hasFeature_Timelines = false;

    private static bool _hasFeature_Transcripts_Rosetta = false;

    private static bool _hasFeature_UpdateOnline = false;

    private static bool _hasFeature_Models = false;

    private static bool _hasFeature_SnappyHighlights = false;

    private static bool _hasFeature_Extensions = false;

    private static bool _hasFeature_Extensions_Mcp = false;

    private static bool _hasFeature_PointerEffects_Magnifier_GlassAppearance = false;
    
    private static bool _HasFeature_Obsidian = false;

    private static bool _hasFeature_Transcripts_Autosave = false;

    private static bool _hasFeature_ProSync = false;
    
    private static bool _hasFeature_ProSync_FreeCredits = false;
    
    private static bool _hasFeature_ProSync_PurchaseCredits = false;
    
    private static bool _hasFeature_ProSync_QCTool = false;
    
    private static bool _hasFeature_ProSync_AdvancedSettings = false;
    
    private static bool _hasFeature_ProSync_Queue = false;

    private static bool _hasFeature_UnifiedSearch = false;
    
    private static bool _hasFeature_UnifiedSearch_HelpIndex = false;
    
    private static bool _hasFeature_UnifiedSearch_Suggestions = false;
    
    private static bool _hasFeature_Telemetry_Diagnostic = false;
    
    private static bool _hasFeature_Telemetry_ErrorReporting = false;

    private static bool _hasFeature_Telemetry_Feedback = false;

    private static bool _hasFeature_UI_Themes = false;
    
    private static bool _hasFeature_UI_Themes_Toggle = false;

    /// <summary>
    /// The default scale of 1 makes UIScaleInverse also 1.
    /// </summary>
    private static float _uiScale = 1.0f;

    private static bool _isFullKeyboardNavigationEnabled = false;

    /// <summary>
    /// Online help links and feedback options start out shown, but whether they can be used still
    /// depends on the matching feature caches.
    /// </summary>
    private static bool _showOnlineHelpLinks = true;

    private static bool _showFeedbackOptions = true;
    
    private static bool _showWindowControls = true;
    
    private static TextAlign _windowCaptionAlignment = TextAlign.Left;
    
    private static bool _showMenuBarInMainView = true;
}
