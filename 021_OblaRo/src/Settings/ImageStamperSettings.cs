/*
 * Holds settings for stamping images: whether to back up before stamping, whether to strip PDF
 * annotations, the rasterization resolution, a color palette with custom colors, and a list of
 * exhibit sticker templates. The constructor calls SetDefaults so each new instance starts from
 * the built-in values, and CopyTo transfers each of those values to another instance. The static
 * DefaultColors and DefaultStickers tables supply the palette seed and the ten built-in sticker
 * templates, each pairing a display name with an ExhibitStickerSettings. Every scalar property
 * goes through Notifier.SetProperty so that bound views see changes.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Settings;

public class ImageStamperSettings : Settings<ImageStamperSettings>
{
    /// <summary>
    /// Named sticker templates; SetDefaults fills this list from DefaultStickers, and CopyTo
    /// replaces its contents wholesale.
    /// </summary>
    public Options<ExhibitStickerSettings> ExhibitStickerTemplates { get; } = new Options<ExhibitStickerSettings>();
    /// <summary>
    /// Palette seeded from DefaultColors; only its CustomColors are reset and copied.
    /// </summary>
    public ColorPalette Colors { get; } = new ColorPalette(DefaultColors);
    
    private bool _createBackupBeforeStamping;
    
    private bool _removePdfAnnotations;
    
    /// <summary>
    /// Backing store for RasterizeDpi.
    /// </summary>
    private int _mediaResolutionLines;

    public ImageStamperSettings()
    {
        // The override is sealed, so this call always runs the version below and never a derived
        // override that would see uninitialized derived fields.
        SetDefaults();
    }

    /// <summary>
    /// Resets every value CopyTo transfers; unlike HighlightAnnotationSettings, it does not call a
    /// base SetDefaults first.
    /// </summary>
    public sealed override void SetDefaults()
    {
        // Every value is assigned through its property setter, so a reset on a live instance also
        // raises change notifications for values that differ.
        CreateBackupBeforeStamping = true;
        RemovePdfAnnotations = false;
        RasterizeDpi = 216;
        // Only user-added colors are cleared; the built-in palette from DefaultColors stays.
        Colors.CustomColors.Clear();
        // Replaces any existing or user-edited templates with the built-in list.
        ExhibitStickerTemplates.SetItems(DefaultStickers);
    }

    /// <summary>
    /// Built-in palette of 19 colors, laid out in rows of eight, eight and three.
    /// </summary>
    public static IReadOnlyArray<Color> DefaultColors { get; } = new ReadOnlyArray<Color>(
    [
        new Color("#F69B63"), new Color("#FFBA33"), new Color("#CCF849"), new Color("#74DC74"), new Color("#5ED8A3"), new Color("#7BB1D7"), new Color("#9797D2"), new Color("#CD8DCD"),
        new Color("#fed498"), new Color("#ffe94f"), new Color("#f1fe71"), new Color("#aef7ae"), new Color("#91f6da"), new Color("#bed0e0"), new Color("#d1d1f4"), new Color("#f2c8f2"),
        new Color("#B6B6B6"), new Color("#D8D8D8"), new Color("#FFFFFF"),
    ]);

    /// <summary>
    /// Ten built-in templates: five standard ones followed by five whose names start with "Wide -".
    /// Each uses scale 1, stroke thickness 9 and corner radius 12, and lists its label fields in
    /// order. CaseName comes last in most templates and first in the two "Case, Exhibit, ID" ones.
    /// The two "Exhibit, ID" templates have only a text field and a number field.
    /// </summary>
    public static IReadOnlyArray<Option<ExhibitStickerSettings>> DefaultStickers { get; } = new ReadOnlyArray<Option<ExhibitStickerSettings>>(
    [
        Option.Create("Trial Exhibit, ID, Case", new ExhibitStickerSettings
        {
            FillColor = new Color("#B6E4F6"),
            Size = new Size(100, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = "TRIAL EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) {TextStyle = {Format = {IsItalic = true, FontSize = 10}}},
            }
        }),
        Option.Create("Plaintiff Exhibit, ID, Case", new ExhibitStickerSettings
        {
            FillColor = new Color("#F6E043"),
            Size = new Size(100, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = $"PLAINTIFF{Str.Nl}EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) {TextStyle = {Format = {IsItalic = true, FontSize = 10}}},
            }
        }),
        Option.Create("Defendant Exhibit, ID, Case", new ExhibitStickerSettings
        {
            FillColor = new Color("#F6E043"),
            Size = new Size(100, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = $"DEFENDANT{Str.Nl}EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) {TextStyle = {Format = {IsItalic = true, FontSize = 10}}},
            }
        }),
        Option.Create("Exhibit, ID", new ExhibitStickerSettings
        {
            FillColor = new Color("#FFFFFF"),
            Size = new Size(80, 50),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = "EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
            }
        }),
        Option.Create("Case, Exhibit, ID", new ExhibitStickerSettings
        {
            FillColor = new Color("#F6E043"),
            Size = new Size(100, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12),
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = "EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
            }
        }),
        Option.Create("Wide - Trial Exhibit, ID, Case", new ExhibitStickerSettings
        {
            FillColor = new Color("#B6E4F6"),
            Size = new Size(130, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = "TRIAL EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) {TextStyle = {Format = {IsItalic = true, FontSize = 10}}},
            }
        }),
        Option.Create("Wide - Plaintiff Exhibit, ID, Case", new ExhibitStickerSettings
        {
            FillColor = new Color("#F6E043"),
            Size = new Size(130, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = $"PLAINTIFF{Str.Nl}EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) {TextStyle = {Format = {IsItalic = true, FontSize = 10}}},
            }
        }),
        Option.Create("Wide - Defendant Exhibit, ID, Case", new ExhibitStickerSettings
        {
            FillColor = new Color("#F6E043"),
            Size = new Size(130, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = $"DEFENDANT{Str.Nl}EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12) {TextStyle = {Format = {IsItalic = true, FontSize = 10}}},
            }
        }),
        Option.Create("Wide - Exhibit, ID", new ExhibitStickerSettings
        {
            FillColor = new Color("#FFFFFF"),
            Size = new Size(80, 50),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = "EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
            }
        }),
        Option.Create("Wide - Case, Exhibit, ID", new ExhibitStickerSettings
        {
            FillColor = new Color("#F6E043"),
            Size = new Size(130, 80),
            Scale = new Vector(1.0f),
            StrokeThickness = 9f,
            RoundedCornerRadius = new Size(12),
            Fields =
            {
                new ExhibitLabelField(ExhibitLabelContent.CaseName, 12),
                new ExhibitLabelField(ExhibitLabelContent.CustomText, 12) {CustomText = "EXHIBIT", TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 12}}},
                new ExhibitLabelField(ExhibitLabelContent.ExhibitNumber, 12) {TextStyle = {Format = {Weight = TextWeight.Bold, FontSize = 24}}},
            }
        }),
    ]);

    /// <summary>
    /// Copies the same five values SetDefaults resets. Colors and ExhibitStickerTemplates are
    /// get-only, so the destination keeps its own collection objects and SetItems only replaces
    /// their contents.
    /// </summary>
    public override void CopyTo(ImageStamperSettings destination, bool deepCopy = false)
    {
        destination.Colors.CustomColors.SetItems(Colors.CustomColors.ReadOnly);
        destination.CreateBackupBeforeStamping = CreateBackupBeforeStamping;
        destination.RemovePdfAnnotations = RemovePdfAnnotations;
        destination.RasterizeDpi = RasterizeDpi;
        destination.ExhibitStickerTemplates.SetItems(ExhibitStickerTemplates.ReadOnly);
    }

    public bool CreateBackupBeforeStamping
    {
        get => _createBackupBeforeStamping;
        // Each setter here uses Notifier.SetProperty; SnapMode in HighlightAnnotationSettings
        // relies on its result to tell whether the stored value changed.
        set => Notifier.SetProperty(ref _createBackupBeforeStamping, value);
    }
    
    public bool RemovePdfAnnotations
    {
        get => _removePdfAnnotations;
        set => Notifier.SetProperty(ref _removePdfAnnotations, value);
    }

    /// <summary>
    /// Stored in _mediaResolutionLines; SetDefaults starts it at 216, and CopyTo carries it across.
    /// </summary>
    public int RasterizeDpi
    {
        get => _mediaResolutionLines;
        set => Notifier.SetProperty(ref _mediaResolutionLines, value);
    }
}
