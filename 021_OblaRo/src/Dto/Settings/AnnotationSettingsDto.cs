/*
 * Carries one XML-serialized record for several annotation-settings kinds and applies it back onto
 * live settings objects. Each constructor reads one settings kind and fills only the properties
 * that kind has, so the rest stay null and are left out of the XML. CopyTo tests the destination
 * against each settings type in turn and runs every helper whose type matches. Each helper
 * overwrites a destination property only when the stored value can be read or converted, so absent
 * elements keep what the destination already holds. The explicit ICanCreate implementation builds
 * a fresh ExhibitStickerSettings and fills it through the same CopyTo path.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Presentation.Stamps;
using OblaRo.Spatial;
using System.Linq;
using System.Xml.Serialization;

namespace OblaRo.Dto.Settings;

[XmlType("AnnotationSettings")]
public class AnnotationSettingsDto :
    CreateableDto<AnnotationSettings>,
    ICanCreate<ExhibitStickerSettings>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AnnotationSettingsDto"/> class
    /// </summary>
    public AnnotationSettingsDto() { }

    /// <summary>
    /// Records the sticker's shape, transform and appearance values, and turns each label field
    /// into an ExhibitLabelFieldDto so the field list can be rebuilt in CopyToExhibitSticker.
    /// </summary>
    public AnnotationSettingsDto(ExhibitStickerSettings opts)
    {
        RoundedCornerRadius = Dto.Create(opts.RoundedCornerRadius);
        Size = Dto.Create(opts.Size);
        Scale = Dto.Create(opts.Scale);
        Fields = opts.Fields.SelectToArray(c => new ExhibitLabelFieldDto(c));
        FillColor = Dto.Create(opts.FillColor);
        FillPattern = Dto.Create(opts.FillPattern);
        StrokeColor = Dto.Create(opts.StrokeColor);
        StrokePattern = Dto.Create(opts.StrokePattern);
        StrokeThickness = Dto.Create(opts.StrokeThickness);
        // ReferencePoint is saved here, and CopyToExhibitSticker reads it back.
        ReferencePoint = Dto.Create(opts.ReferencePoint);
        Offset = Dto.Create(opts.Offset);
    }

    /// <summary>
    /// Stores the highlight look, snap settings and recent colors. CustomColors is set only when at
    /// least one exists, so an empty palette is written as no element at all rather than an empty
    /// array.
    /// </summary>
    public AnnotationSettingsDto(HighlightAnnotationSettings opts)
    {

        BlendMode = Dto.Create(opts.BlendMode);
        FillColor = Dto.Create(opts.FillColor);
        FillPattern = Dto.Create(opts.FillPattern);
        Opacity = Dto.Create(opts.Opacity);
        RoundedCornerRadius = Dto.Create(opts.RoundedCornerRadius);
        UseRoundedCorners = Dto.Create(opts.UseRoundedCorners);
        UseFollowAlong = Dto.Create(opts.UseFollowAlong);
        SnapMode = Dto.Create(opts.SnapMode);
        LastSnapMode = Dto.Create(opts.LastSnapMode);
        SnapSource = Dto.Create(opts.SnapSource);
        SnapGapClosing = Dto.Create(opts.SnapGapClosing);
        RecentColors = opts.RecentColors.SelectToArray(c => Dto.Create(c));

        if (opts.Colors.CustomColors.Any())
        {
            CustomColors = opts.Colors.CustomColors.SelectToArray(c => Dto.Create(c));
        }
    }

    public AnnotationSettingsDto(LineAnnotationSettings opts)
    {
        Arrowhead = Dto.Create(opts.Arrowhead);
        BlendMode = Dto.Create(opts.BlendMode);
        Opacity = Dto.Create(opts.Opacity);
        StrokeColor = Dto.Create(opts.StrokeColor);
        StrokePattern = Dto.Create(opts.StrokePattern);
        StrokeThickness = Dto.Create(opts.StrokeThickness);
        UseRoundedCorners = Dto.Create(opts.UseRoundedCorners);
    }

    public AnnotationSettingsDto(StrokedAnnotationSettings opts)
    {
        BlendMode = Dto.Create(opts.BlendMode);
        Opacity = Dto.Create(opts.Opacity);
        StrokeColor = Dto.Create(opts.StrokeColor);
        StrokePattern = Dto.Create(opts.StrokePattern);
        StrokeThickness = Dto.Create(opts.StrokeThickness);
    }

    public AnnotationSettingsDto(FilledAnnotationSettings opts)
    {
        BlendMode = Dto.Create(opts.BlendMode);
        FillColor = Dto.Create(opts.FillColor);
        FillPattern = Dto.Create(opts.FillPattern);
        Opacity = Dto.Create(opts.Opacity);
        StrokeColor = Dto.Create(opts.StrokeColor);
        StrokePattern = Dto.Create(opts.StrokePattern);
        StrokeThickness = Dto.Create(opts.StrokeThickness);
    }

    /// <summary>
    /// Chains to the filled-settings constructor first, so fill, stroke, blend and opacity are
    /// stored before the stamp-specific values. The stamp size goes into StampSize rather than
    /// Size, which the sticker settings use. RecentStamps is taken as an array snapshot of the
    /// read-only view.
    /// </summary>
    public AnnotationSettingsDto(StampAnnotationSettings opts) :
        this((FilledAnnotationSettings)opts)
    {

        StampId = opts.StampId;
        StampSize = Dto.Create(opts.Size);
        Stamps = opts.Stamps.SelectToArray(s => new StampDefinitionDto(s));
        RecentStamps = opts.RecentStampIds.ReadOnly.ToArray();
    }

    /// <summary>
    /// Only the effect strength is saved, under the BlurRadius name, and CopyToBlur maps it back to
    /// EffectStrength.
    /// </summary>
    public AnnotationSettingsDto(ObscureAnnotationSettings opts)
    {

        BlurRadius = Dto.Create(opts.EffectStrength);
    }
    public AnnotationSettingsDto(TextAnnotationSettings opts)
    {

        BlendMode = Dto.Create(opts.BlendMode);
        FillColor = Dto.Create(opts.FillColor);
        FillPattern = Dto.Create(opts.FillPattern);
        Opacity = Dto.Create(opts.Opacity);
        StrokeColor = Dto.Create(opts.StrokeColor);
        StrokePattern = Dto.Create(opts.StrokePattern);
        StrokeThickness = Dto.Create(opts.StrokeThickness);
        FontFamily = opts.FontFamily;
        FontSize = Dto.Create(opts.FontSize);
        // With returnNullIfFalse set, a false style flag is written as null, and on load the
        // destination keeps its own value for it.
        IsBold = Dto.Create(opts.IsBold, returnNullIfFalse: true);
        IsItalic = Dto.Create(opts.IsItalic, returnNullIfFalse: true);
        IsUnderlined = Dto.Create(opts.IsUnderlined, returnNullIfFalse: true);
        IsStrikeThrough = Dto.Create(opts.IsStrikeThrough, returnNullIfFalse: true);
    }

    /// <summary>
    /// Null popup or source effects stay null here, and on load a missing effect element clears the
    /// destination's effect rather than keeping it.
    /// </summary>
    public AnnotationSettingsDto(CalloutAnnotationSettings opts)
    {
        Connector = Dto.Create(opts.Connector);
        IsMaskVisible = Dto.Create(opts.IsMaskVisible);
        ShowSourceRegion = Dto.Create(opts.ShowSourceRegion);
        MaskBlurRadius = Dto.Create(opts.MaskBlurRadius);
        MaskColor = Dto.Create(opts.MaskColor);
        MaskOpacity = Dto.Create(opts.MaskOpacity);
        PopupCornerRadius = Dto.Create(opts.PopupCornerRadius);
        PopupEffect = opts.PopupEffect != null ? new EffectDto(opts.PopupEffect) : null;
        PopupMargin = Dto.Create(opts.PopupMargin);
        PopupStrokeColor = Dto.Create(opts.PopupStrokeColor);
        PopupStrokeThickness = Dto.Create(opts.PopupStrokeThickness);
        SourceEffect = opts.SourceEffect != null ? new EffectDto(opts.SourceEffect) : null;
    }

    /// <summary>
    /// The checks are independent ifs, not an else-if chain. A destination that is an instance of
    /// several of these types receives every matching helper in this order. Stroked values come
    /// before filled ones, so later helpers can overwrite fields set by earlier ones.
    /// </summary>
    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        if (destination is StrokedAnnotationSettings so)
        {
            CopyToStroked(so);
        }

        if (destination is FilledAnnotationSettings fo)
        {
            CopyToFilled(fo);
        }
        if (destination is LineAnnotationSettings lo)
        {
            CopyToLine(lo);
        }
        if (destination is TextAnnotationSettings to)
        {
            CopyToText(to);
        }
        if (destination is ObscureAnnotationSettings bo)
        {
            CopyToBlur(bo);
        }
        if (destination is HighlightAnnotationSettings ho)
        {
            CopyToHighlight(ho);
        }
        if (destination is CalloutAnnotationSettings co)
        {
            CopyToCallout(co);
        }
        if (destination is ExhibitStickerSettings es)
        {
            CopyToExhibitSticker(es);
        }
        if (destination is StampAnnotationSettings ss)
        {
            CopyToStamp(ss);
        }
    }

    private void CopyToStamp(StampAnnotationSettings s)
    {
        // The full Stamps list takes precedence and replaces the whole collection when it
        // converts. Otherwise the list is rebuilt from the built-in stamps minus the hidden IDs,
        // with custom stamps appended. For example, built-ins A, B, C with hidden [B] and custom
        // [X] give A, C, X. When none of the three lists is present, the collection is left
        // untouched.
        if (StampDefinitionDtoExtensions.TryCreateEach(Stamps, out var stamps))
        {
            s.Stamps.SetItems(stamps);
        }
        else if (CustomStamps != null || HiddenBuiltInStamps != null)
        {
            var hidden = HiddenBuiltInStamps ?? [];
            var merged = BuiltInStamps.All
                .Where(b => !hidden.Contains(b.Id))
                .ToList();
            // If the custom stamps do not convert, the merged list holds only the visible
            // built-ins.
            if (StampDefinitionDtoExtensions.TryCreateEach(CustomStamps, out var custom))
            {
                merged.AddRange(custom);
            }
            s.Stamps.SetItems(merged);
        }

        if (StampSize.TryGetValue(out var size))
        {
            s.Size = size;
        }
        // A blank or whitespace-only StampId keeps the current selection rather than clearing it.
        if (!string.IsNullOrWhiteSpace(StampId))
        {
            s.StampId = StampId!;
        }
        // A present RecentStamps array replaces the list after blank IDs are dropped, so even an
        // array of only blanks is applied as an empty set.
        if (RecentStamps != null)
        {
            s.RecentStampIds.SetItems(
                RecentStamps.Where(id => !string.IsNullOrWhiteSpace(id)).ToArray());
        }
    }

    private void CopyToExhibitSticker(ExhibitStickerSettings s)
    {
        if (RoundedCornerRadius.TryGetValue(out var rr))
        {
            s.RoundedCornerRadius = rr;
        }
        if (Size.TryGetValue(out var size))
        {
            s.Size = size;
        }
        if (Scale.TryGetValue(out var scale))
        {
            s.Scale = scale;
        }
        if (ReferencePoint.TryGetValue(out var refPoint))
        {
            s.ReferencePoint = refPoint;
        }
        if (Offset.TryGetValue(out var off))
        {
            s.Offset = off;
        }
        // The field list is replaced as a whole only when every stored field converts. Otherwise
        // the destination keeps its existing fields.
        if (Fields.TryCreateEach<ExhibitLabelField>(out var fields))
        {
            s.Fields.SetItems(fields);
        }
    }

    private void CopyToStroked(StrokedAnnotationSettings s)
    {
        if (StrokeThickness.TryGetValue(out var sw))
        {
            s.StrokeThickness = sw;
        }
        if (StrokeColor.TryGetValue(out var sc))
        {
            s.StrokeColor = sc;
        }
        // The pattern must both be present and convert through TryCreate. A pattern that fails to
        // convert leaves the destination's pattern in place.
        if (StrokePattern != null && StrokePattern.TryCreate(out var strokePattern))
        {
            s.StrokePattern = strokePattern;
        }
        if (BlendMode.TryGetValue(out var bm))
        {
            s.BlendMode = bm;
        }
        if (Opacity.TryGetValue(out var o))
        {
            s.Opacity = o;
        }
    }

    private void CopyToFilled(FilledAnnotationSettings s)
    {
        if (FillColor.TryGetValue(out var fc))
        {
            s.FillColor = fc;
        }
        // Same rule as the stroke pattern: a null or unconvertible brush keeps the existing fill
        // pattern.
        if (FillPattern != null && FillPattern.TryCreate(out var fillPattern))
        {
            s.FillPattern = fillPattern;
        }
    }



    /// <summary>
    /// Applies only the line-only values: rounded corners and the arrowhead.
    /// </summary>
    private void CopyToLine(LineAnnotationSettings o)
    {
        if (UseRoundedCorners.TryGetValue(out var crnr))
        {
            o.UseRoundedCorners = crnr;
        }
        if (Arrowhead.TryGetValue(out var ah))
        {
            o.Arrowhead = ah;
        }
    }

    private void CopyToText(TextAnnotationSettings t)
    {
        // An empty or whitespace font name is ignored so the destination keeps a usable family.
        if (!string.IsNullOrWhiteSpace(FontFamily))
        {
            t.FontFamily = FontFamily;
        }
        if (FontSize.TryGetValue(out var fs))
        {
            t.FontSize = fs;
        }
        if (IsBold.TryGetValue(out var b))
        {
            t.IsBold = b;
        }
        if (IsItalic.TryGetValue(out var i))
        {
            t.IsItalic = i;
        }
        if (IsUnderlined.TryGetValue(out var u))
        {
            t.IsUnderlined = u;
        }
        if (IsStrikeThrough.TryGetValue(out var s))
        {
            t.IsStrikeThrough = s;
        }
    }

    private void CopyToBlur(ObscureAnnotationSettings b)
    {
        if (BlurRadius.TryGetValue(out var br))
        {
            b.EffectStrength = br;
        }
    }

    /// <summary>
    /// Applies the highlight-only values. Unlike the other helpers it is protected, so derived DTO
    /// types can call it.
    /// </summary>
    protected void CopyToHighlight(HighlightAnnotationSettings h)
    {
        if (UseRoundedCorners.TryGetValue(out var ur))
        {
            h.UseRoundedCorners = ur;
        }
        if (UseFollowAlong.TryGetValue(out var useAlong))
        {
            h.UseFollowAlong = useAlong;
        }
        if (RoundedCornerRadius.TryGetValue(out var r))
        {
            h.RoundedCornerRadius = r;
        }
        // LastSnapMode is applied before SnapMode.
        if (LastSnapMode.TryGetValue(out var lastSnapMode))
        {
            h.LastSnapMode = lastSnapMode;
            // SnapMode is read only inside this branch, so a record holding SnapMode without
            // LastSnapMode leaves the destination's SnapMode unchanged.
            if (SnapMode.TryGetValue(out var snapMode))
            {
                h.SnapMode = snapMode;
            }
        }
        if (SnapSource.TryGetValue(out var snapSource))
        {
            h.SnapSource = snapSource;
        }
        if (SnapGapClosing.TryGetValue(out var snapGap))
        {
            h.SnapGapClosing = snapGap;
        }
        // Empty color lists are skipped as well as missing ones, so a saved empty list never
        // clears the destination's recent colors.
        if (RecentColors.TryGetValues(out var recents)
            && recents.Count > 0)
        {
            h.RecentColors.SetItems(recents);
        }
        // Custom colors follow the same rule and go into the nested Colors.CustomColors
        // collection.
        if (CustomColors.TryGetValues(out var custom)
            && custom.Count > 0)
        {
            h.Colors.CustomColors.SetItems(custom);
        }
    }

    private void CopyToCallout(CalloutAnnotationSettings c)
    {
        if (IsMaskVisible.TryGetValue(out var v))
        {
            c.IsMaskVisible = v;
        }
        if (ShowSourceRegion.TryGetValue(out var region))
        {
            c.ShowSourceRegion = region;
        }
        if (MaskColor.TryGetValue(out var mc))
        {
            c.MaskColor = mc;
        }
        if (MaskOpacity.TryGetValue(out var mo))
        {
            c.MaskOpacity = mo;
        }
        if (MaskBlurRadius.TryGetValue(out var mr))
        {
            c.MaskBlurRadius = mr;
        }
        if (PopupStrokeColor.TryGetValue(out var sc))
        {
            c.PopupStrokeColor = sc;
        }
        if (PopupStrokeThickness.TryGetValue(out var st))
        {
            c.PopupStrokeThickness = st;
        }
        if (PopupCornerRadius.TryGetValue(out var cr))
        {
            c.PopupCornerRadius = cr;
        }
        if (PopupMargin.TryGetValue(out var m))
        {
            c.PopupMargin = m;
        }
        // The connector has three outcomes. A stored drawing that converts is assigned. A null
        // connector clears the destination's connector. A non-null drawing that fails to convert
        // keeps the existing connector. Both effects below follow the same pattern.
        if (Connector.TryCreate(out var connect))
        {
            c.Connector = connect;
        }
        else if (Connector == null)
        {
            c.Connector = null;
        }
        if (SourceEffect.TryCreate(out var sourceEffect))
        {
            c.SourceEffect = sourceEffect;
        }
        else if (SourceEffect == null)
        {
            c.SourceEffect = null;
        }
        if (PopupEffect.TryCreate(out var popEffect))
        {
            c.PopupEffect = popEffect;
        }
        else if (PopupEffect == null)
        {
            c.PopupEffect = null;
        }
    }

    /// <summary>
    /// Builds fresh callout settings and fills them through CopyTo, so every helper whose type
    /// matches a CalloutAnnotationSettings runs on it.
    /// </summary>
    private static CalloutAnnotationSettings CreateCalloutOptions(AnnotationSettingsDto dto)
    {
        var destination = new CalloutAnnotationSettings();
        dto.CopyTo(destination, true);

        return destination;
    }
    /// <summary>
    /// Builds new sticker settings and fills them through CopyTo. Values absent from the record
    /// keep whatever ExhibitStickerSettings starts with.
    /// </summary>
    ExhibitStickerSettings ICanCreate<ExhibitStickerSettings>.Create()
    {
        var destination = new ExhibitStickerSettings();
        CopyTo(destination, true);
        return destination;
    }
    /// <summary>
    /// gets/sets the Stroke color
    /// </summary>
    public ValueDto<Color>? StrokeColor { get; set; }

    /// <summary>
    /// gets/sets the stroke weight
    /// </summary>
    public ValueDto<float>? StrokeThickness { get; set; }
    /// <summary>
    /// gets/sets the stroke pattern
    /// </summary>
    public BrushDto? StrokePattern { get; set; }
    /// <summary>
    /// gets/sets the blend mode used when drawing annotations
    /// </summary>
    public ValueDto<BlendMode>? BlendMode { get; set; }
    /// <summary>
    /// gets/sets the opacity of the annotation
    /// </summary>
    public ValueDto<float>? Opacity { get; set; }
    /// <summary>
    /// gets/sets the Fill Color value
    /// </summary>
    public ValueDto<Color>? FillColor { get; set; }
    /// <summary>
    /// gets/sets the fill pattern value
    /// </summary>
    public BrushDto? FillPattern { get; set; }
    /// <summary>
    /// determines if rounded corners should be drawn or not
    /// </summary>
    public ValueDto<bool>? UseRoundedCorners { get; set; }

    /// <summary>
    /// determines the rounded corner radius to use when drawing rectangle corners
    /// </summary>
    public ValueDto<Size>? RoundedCornerRadius { get; set; }
    /// <summary>
    /// UseFollowAlong is written from and applied to highlight settings.
    /// </summary>
    public ValueDto<bool>? UseFollowAlong { get; set; }
    /// <summary>
    /// Written from highlight settings, but applied on load only when LastSnapMode is also present.
    /// </summary>
    public ValueDto<HighlightSnapMode>? SnapMode { get; set; }

    /// <summary>
    /// Gates the restore of SnapMode in CopyToHighlight.
    /// </summary>
    public ValueDto<HighlightSnapMode>? LastSnapMode { get; set; }
    public ValueDto<HighlightSnapSource>? SnapSource { get; set; }
    public ValueDto<float>? SnapGapClosing { get; set; }

    /// <summary>
    /// a list of recently used colors
    /// </summary>
    [XmlArrayItem("Color")]
    public ValueDto<Color>[]? RecentColors { get; set; }

    /// <summary>
    /// Written only when the highlight palette has custom colors, and applied only when non-empty.
    /// </summary>
    [XmlArrayItem("Color")]
    public ValueDto<Color>[]? CustomColors { get; set; }

    /// <summary>
    /// gets/sets the Arrowhead value
    /// </summary>
    public ValueDto<Arrowhead>? Arrowhead { get; set; }

    /// <summary>
    /// gets/sets the blur radius value
    /// </summary>
    public ValueDto<float>? BlurRadius { get; set; }

    public ValueDto<bool>? IsMaskVisible { get; set; }
    public ValueDto<bool>? ShowSourceRegion { get; set; }
    public ValueDto<Color>? MaskColor { get; set; }
    public ValueDto<float>? MaskOpacity { get; set; }
    public ValueDto<float>? MaskBlurRadius { get; set; }
    public EffectDto? SourceEffect { get; set; }

    /// <summary>
    /// The XmlElement names map the popup properties to "Callout…" elements in the stored XML.
    /// Changing these names would stop existing files from loading these values.
    /// </summary>
    [XmlElement("CalloutEffect")]
    public EffectDto? PopupEffect { get; set; }

    [XmlElement("CalloutStrokeColor")]
    public ValueDto<Color>? PopupStrokeColor { get; set; }

    [XmlElement("CalloutStrokeThickness")]
    public ValueDto<float>? PopupStrokeThickness { get; set; }

    [XmlElement("CalloutCornerRadius")]
    public ValueDto<float>? PopupCornerRadius { get; set; }

    [XmlElement("CalloutMargin")]
    public ValueDto<Thickness>? PopupMargin { get; set; }

    /// <summary>
    /// A null connector is meaningful, because on load it clears the destination's connector.
    /// </summary>
    public DrawingDto? Connector { get; set; }

    public string? FontFamily { get; set; }

    /// <summary>
    /// Selected stamp ID. Blank values are ignored on load.
    /// </summary>
    public string? StampId { get; set; }
    /// <summary>
    /// Holds the stamp settings' Size, kept apart from Size, which the sticker settings use.
    /// </summary>
    public ValueDto<float>? StampSize { get; set; }

    /// <summary>
    /// When present and convertible, this list fully replaces the stamp collection, and
    /// CustomStamps and HiddenBuiltInStamps are not consulted.
    /// </summary>
    [XmlArray("Stamps")]
    [XmlArrayItem("Stamp")]
    public StampDefinitionDto[]? Stamps { get; set; }

    /// <summary>
    /// No constructor here fills this. It is read only when Stamps gives nothing, and its entries
    /// are appended after the visible built-in stamps.
    /// </summary>
    [XmlArray("CustomStamps")]
    [XmlArrayItem("CustomStamp")]
    public StampDefinitionDto[]? CustomStamps { get; set; }

    /// <summary>
    /// IDs of built-in stamps that are hidden.
    /// </summary>
    [XmlArray("HiddenBuiltInStamps")]
    [XmlArrayItem("Id")]
    public string[]? HiddenBuiltInStamps { get; set; }

    /// <summary>
    /// Recent stamp IDs. Blank entries are dropped when applied.
    /// </summary>
    [XmlArray("RecentStamps")]
    [XmlArrayItem("Id")]
    public string[]? RecentStamps { get; set; }

    public ValueDto<float>? FontSize { get; set; }
    public ValueDto<bool>? IsBold { get; set; }
    public ValueDto<bool>? IsItalic { get; set; }
    public ValueDto<bool>? IsUnderlined { get; set; }
    public ValueDto<bool>? IsStrikeThrough { get; set; }
    /// <summary>
    /// Sticker size, written from and applied to ExhibitStickerSettings.
    /// </summary>
    public ValueDto<Size>? Size { get; set; }
    public ValueDto<Vector>? Scale { get; set; }
    public ValueDto<AnchorPoint>? ReferencePoint { get; set; }
    public ValueDto<Vector>? Offset { get; set; }

    /// <summary>
    /// Sticker label fields, applied as a whole set when all of them convert.
    /// </summary>
    [XmlArrayItem("Field")]
    public ExhibitLabelFieldDto[]? Fields { get; set; }
}
