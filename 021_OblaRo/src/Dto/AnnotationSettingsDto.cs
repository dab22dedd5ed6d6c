/*
 * Converts annotation settings of several kinds to and from one XML-serializable shape. Each
 * constructor fills only the properties its source kind has and leaves the rest null. CopyTo
 * writes back by testing the destination's runtime type and running every matching helper. Each
 * helper assigns a value only when the DTO yields one, so a partly filled document overlays an
 * existing settings object instead of resetting it. Option lists are rebuilt with an apply action
 * and a selection test bound to the destination instance, and callout presets nest whole DTOs one
 * level deep.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// One class serves every settings kind, so a single XML element shape covers all of them.
    /// Properties a kind does not use stay null, and XmlSerializer leaves null reference properties
    /// out of the output.
    /// </summary>
    [XmlType("AnnotationSettings")]
    public class AnnotationSettingsDto : CreateableDto<AnnotationSettings>, ICanCreate<ExhibitStickerSettings>
    {
        #region Constructor

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; every property then starts null
        /// until the XML supplies it.
        /// </summary>
        public AnnotationSettingsDto()
        { }

        /// <summary>
        /// Captures an exhibit sticker: geometry, scale, placement, colours, patterns and the label
        /// field list. Each field is wrapped in its own ExhibitLabelFieldDto.
        /// </summary>
        public AnnotationSettingsDto(ExhibitStickerSettings opts)
        {
            RoundedCornerRadius = Dto.Create(opts.RoundedCornerRadius);
            Size = Dto.Create(opts.Size);
            Scale = Dto.Create(opts.Scale);
            Fields = EnumerableExtensions.SelectToArray(opts.Fields, c => new ExhibitLabelFieldDto(c));
            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            // Every named brush option keeps its name, and its brush is wrapped in a BrushDto so
            // the option can be serialized.
            FillPatternOptions = opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);
            ReferencePoint = Dto.Create(opts.ReferencePoint);
            Offset = Dto.Create(opts.Offset);
        }

        /// <summary>
        /// Captures highlight settings. Stroke properties are not set here, so they stay null for
        /// this kind.
        /// </summary>
        public AnnotationSettingsDto(HighlightAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);
            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            FillPatternOptions =  opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            Opacity = Dto.Create(opts.Opacity);
            RoundedCornerRadius = Dto.Create(opts.RoundedCornerRadius);
            UseRoundedCorners = Dto.Create(opts.UseRoundedCorners);
            UseFollowAlong = Dto.Create(opts.UseFollowAlong);
            // Both colour lists become arrays of wrapped colours. On the way back, CopyToHighlight
            // replaces a list only when the array yields at least one colour.
            Colors = EnumerableExtensions.SelectToArray(opts.Colors, c => Dto.Create(c));
            RecentColors = EnumerableExtensions.SelectToArray(opts.RecentColors, c => Dto.Create(c));
        }

        /// <summary>
        /// Captures line settings: stroke data plus the arrowhead and the rounded-corner flag. Fill
        /// properties stay null.
        /// </summary>
        public AnnotationSettingsDto(LineAnnotationSettings opts)
        {
            Arrowhead = Dto.Create(opts.Arrowhead);
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions); 
            Opacity = Dto.Create(opts.Opacity);
            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);
            UseRoundedCorners = Dto.Create(opts.UseRoundedCorners);
        }

        /// <summary>
        /// Captures only stroke, blend and opacity data. A stroked destination receives the same
        /// properties back through CopyToStroked.
        /// </summary>
        public AnnotationSettingsDto(StrokedAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);
            Opacity = Dto.Create(opts.Opacity);
            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);
        }

        /// <summary>
        /// Captures both the fill group and the stroke group. CopyTo restores them through
        /// CopyToFilled and CopyToStroked, depending on which of those types the destination
        /// matches.
        /// </summary>
        public AnnotationSettingsDto(FilledAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);
            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            FillPatternOptions = opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            Opacity = Dto.Create(opts.Opacity);
            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);
        }

        /// <summary>
        /// Stores the model's EffectStrength under the BlurRadius names. CopyToBlur maps them back,
        /// so the XML names differ from the model's property names.
        /// </summary>
        public AnnotationSettingsDto(ObscureAnnotationSettings opts)
        {
            BlurRadius = Dto.Create(opts.EffectStrength);
            // These options are built directly with the ValueOptionDto<float> constructor instead
            // of ValueOptionDto.CreateEach, so each keeps its name and float value.
            BlurRadiusOptions = opts.EffectStrengthOptions.GetOptions().Select(o => new ValueOptionDto<float>(o.Name, o.Value)).ToArray();
        }

        /// <summary>
        /// Captures fill, stroke and font data. FontFamily is copied as a plain string and is not
        /// wrapped in a ValueDto.
        /// </summary>
        public AnnotationSettingsDto(TextAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);
            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            FillPatternOptions = opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            Opacity = Dto.Create(opts.Opacity);
            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);
            FontFamily = opts.FontFamily;
            FontFamilyOptions = OptionDto.CreateEach(opts.FontFamilyOptions);
            FontSize = Dto.Create(opts.FontSize);
            FontSizeOptions = ValueOptionDto.CreateEach(opts.FontSizeOptions);
            IsBold = Dto.Create(opts.IsBold, true);
            IsItalic = Dto.Create(opts.IsItalic, true);
            IsUnderlined = Dto.Create(opts.IsUnderlined, true);
            IsStrikeThrough = Dto.Create(opts.IsStrikeThrough, true);
        }

        public AnnotationSettingsDto(CalloutAnnotationSettings opts)
        {
            // Each preset is itself a callout settings object and is stored as a nested DTO. That
            // nested DTO's own CalloutStyleOptions is overwritten with null, so a preset never
            // carries a preset list of its own and the XML stops one level down.
            CalloutStyleOptions = opts.StyleOptions.GetOptions()
                                                   .Select(o => new OptionDto<AnnotationSettingsDto>(o.Name, new AnnotationSettingsDto(o.Value) { CalloutStyleOptions = null }))
                                                   .ToArray();
            Connector = Dto.Create(opts.Connector);
            // Each connector option value is cast to CanvasDrawing before wrapping. An option
            // holding any other drawing type throws InvalidCastException here.
            ConnectorOptions = OptionDto.CreateEach(opts.ConnectorOptions, d => new DrawingDto((CanvasDrawing)d));
            IsMaskVisible = Dto.Create(opts.IsMaskVisible);
            MaskBlurRadius = Dto.Create(opts.MaskBlurRadius);
            MaskBlurRadiusOptions = ValueOptionDto.CreateEach(opts.MaskBlurRadiusOptions);
            MaskColor = Dto.Create(opts.MaskColor);
            MaskOpacity = Dto.Create(opts.MaskOpacity);
            PopupCornerRadius = Dto.Create(opts.PopupCornerRadius);
            PopupCornerRadiusOptions = ValueOptionDto.CreateEach(opts.PopupCornerRadiusOptions);
            // A null effect stays null instead of being wrapped. CopyToCallout then treats that
            // null as an instruction to clear the destination's effect.
            PopupEffect = opts.PopupEffect is null ? null : new EffectDto(opts.PopupEffect);
            PopupEffectOptions = OptionDto.CreateEach(opts.PopupEffectOptions, v => new EffectDto(v));
            PopupMargin = Dto.Create(opts.PopupMargin);
            PopupStrokeColor = Dto.Create(opts.PopupStrokeColor);
            PopupStrokeThickness = Dto.Create(opts.PopupStrokeThickness);
            PopupStrokeThicknessOptions = ValueOptionDto.CreateEach(opts.PopupStrokeThicknessOptions);
            SourceEffect = opts.SourceEffect is null ? null : new EffectDto(opts.SourceEffect);
            SourceEffectOptions = opts.SourceEffectOptions.GetOptions().Select(o => new OptionDto<EffectDto>(o.Name, new EffectDto(o.Value))).ToArray();
            SyncAnnotations = Dto.Create(opts.SyncAnnotations);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The type tests are independent ifs, not else-ifs. A destination that matches several
        /// settings types receives every matching helper, in the order written, with stroke data
        /// applied before fill data.
        /// </summary>
        public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
        {
            if (destination is StrokedAnnotationSettings s)
                CopyToStroked(s);

            if (destination is FilledAnnotationSettings f)
                CopyToFilled(f);

            if (destination is LineAnnotationSettings l)
                CopyToLine(l);

            if (destination is TextAnnotationSettings t)
                CopyToText(t);

            if (destination is ObscureAnnotationSettings b)
                CopyToBlur(b);

            if (destination is HighlightAnnotationSettings h)
                CopyToHighlight(h);

            if (destination is CalloutAnnotationSettings c)
                CopyToCallout(c);
            
            if(destination is ExhibitStickerSettings es)
                CopyToExhibitSticker(es);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Restores sticker geometry and placement one value at a time. The field list is replaced
        /// as a whole through SetItems only when TryCreateEach succeeds on Fields.
        /// </summary>
        private void CopyToExhibitSticker(ExhibitStickerSettings s)
        {
            if (RoundedCornerRadius.TryGetValue(out var rounded))
                s.RoundedCornerRadius = rounded;

            if (Size.TryGetValue(out var size))
                s.Size = size;

            if (Scale.TryGetValue(out var scale))
                s.Scale = scale;

            if (ReferencePoint.TryGetValue(out var referencePoint))
                s.ReferencePoint = referencePoint;

            if (Offset.TryGetValue(out var offset))
                s.Offset = offset;

            if (Fields.TryCreateEach(out var fields))
                s.Fields.SetItems(fields);
        }


        /// <summary>
        /// Scalar values are assigned first and option lists afterwards. Each option's lambdas
        /// capture s, so applying an option later writes into this same settings object.
        /// </summary>
        private void CopyToStroked(StrokedAnnotationSettings s)
        {
            if (StrokeThickness.TryGetValue(out var value))
                s.StrokeThickness = value;

            if (StrokeColor.TryGetValue(out var colorValue))
                s.StrokeColor = colorValue;

            if (StrokePattern?.TryCreate(out var patternValue) == true)
                s.StrokePattern = patternValue;

            if (BlendMode.TryGetValue(out var blendModeValue))
                s.BlendMode = blendModeValue;

            if (Opacity.TryGetValue(out var opacityValue))
                s.Opacity = opacityValue;

            // Each option gets an apply action and a selected test. Example: with StrokeThickness
            // 2 and options 1, 2 and 4, only option 2 reports selected, and choosing option 4 sets
            // s.StrokeThickness to 4.
            if (StrokeThicknessOptions.TryCreateEach(out var thicknessOptions, v => s.StrokeThickness = v, v => s.StrokeThickness == v))
                s.StrokeThicknessOptions.SetOptions(thicknessOptions);

            if (BlendModeOptions.TryCreateEach(out var blendModeOptions, v => s.BlendMode = v, v => s.BlendMode == v))
                s.BlendModeOptions.SetOptions(blendModeOptions);

            // Applying a pattern option assigns a clone, so the option's own brush is not shared
            // with the settings. Selection uses IsEquivalent instead of reference equality, and a
            // null current pattern matches no option.
            if (StrokePatternOptions.TryCreateEach(out var patternOptions, v => s.StrokePattern = v?.Clone(), v => s.StrokePattern?.IsEquivalent(v) == true))
                s.StrokePatternOptions.SetOptions(patternOptions);
        }

        /// <summary>
        /// Restores fill colour and pattern, then rebuilds the fill pattern options with the same
        /// clone-on-apply and equivalence rules as the stroke patterns.
        /// </summary>
        private void CopyToFilled(FilledAnnotationSettings s)
        {
            if (FillColor.TryGetValue(out var color))
                s.FillColor = color;

            // The null-conditional call means a missing FillPattern leaves the destination's
            // pattern untouched; it does not clear it.
            if (FillPattern?.TryCreate(out var pattern) == true)
                s.FillPattern = pattern;

            if (FillPatternOptions.TryCreateEach(out var patternOptions, v => s.FillPattern = v?.Clone(), v => s.FillPattern?.IsEquivalent(v) == true))
                s.FillPatternOptions.SetOptions(patternOptions);
        }

        /// <summary>
        /// The local named closed carries the UseRoundedCorners value; it is not a shape-closing
        /// flag.
        /// </summary>
        private void CopyToLine(LineAnnotationSettings o)
        {
            if (UseRoundedCorners.TryGetValue(out var closed))
                o.UseRoundedCorners = closed;

            if (Arrowhead.TryGetValue(out var use))
                o.Arrowhead = use;
        }

        /// <summary>
        /// A non-null FontFamily string replaces the destination's family; a null one keeps the
        /// current family.
        /// </summary>
        private void CopyToText(TextAnnotationSettings t)
        {
            if (FontFamily != null)
                t.FontFamily = FontFamily;

            if (FontSize.TryGetValue(out var fontSize))
                t.FontSize = fontSize;

            if (IsBold.TryGetValue(out var bold))
                t.IsBold = bold;

            if (IsItalic.TryGetValue(out var italic))
                t.IsItalic = italic;

            if (IsUnderlined.TryGetValue(out var underlined))
                t.IsUnderlined = underlined;

            if (IsStrikeThrough.TryGetValue(out var strikeThrough))
                t.IsStrikeThrough = strikeThrough;

            // Font size options are matched with IsEquivalent, while font family options below are
            // matched with ordinary string equality.
            if (FontSizeOptions.TryCreateEach(out var fontSizeOptions, v => t.FontSize = v, v => t.FontSize.IsEquivalent(v)))
                t.FontSizeOptions.SetOptions(fontSizeOptions);

            if (FontFamilyOptions.TryCreateEach(out var fontFamilyOptions, v => t.FontFamily = v, v => t.FontFamily == v))
                t.FontFamilyOptions.SetOptions(fontFamilyOptions);
        }

        /// <summary>
        /// Maps the serialized BlurRadius values back onto EffectStrength and its option list.
        /// </summary>
        private void CopyToBlur(ObscureAnnotationSettings b)
        {
            if (BlurRadius.TryGetValue(out var radius))
                b.EffectStrength = radius;

            if (BlurRadiusOptions.TryCreateEach(out var radiusOptions, v => b.EffectStrength = v, v => b.EffectStrength.IsEquivalent(v)))
                b.EffectStrengthOptions.SetOptions(radiusOptions);
        }

        /// <summary>
        /// Unlike the other helpers this one is protected, so a derived DTO can reuse it.
        /// </summary>
        protected void CopyToHighlight(HighlightAnnotationSettings h)
        {
            if (UseRoundedCorners.TryGetValue(out var rounded))
                h.UseRoundedCorners = rounded;

            if (UseFollowAlong.TryGetValue(out var followAlong))
                h.UseFollowAlong = followAlong;

            if (RoundedCornerRadius.TryGetValue(out var cornerRadius))
                h.RoundedCornerRadius = cornerRadius;

            // An absent or empty colour array keeps the destination's existing colours; the list
            // is never reset to empty.
            if (Colors.TryGetValues(out var primaryColors) && primaryColors.Count > 0)
                h.Colors.SetItems(primaryColors);

            if (RecentColors.TryGetValues(out var secondaryColors) && secondaryColors.Count > 0)
                h.RecentColors.SetItems(secondaryColors);
        }

        /// <summary>
        /// Restores mask, popup and sync values first, then the three nullable objects, then the
        /// option lists, and finally the presets. The option lambdas and the presets all capture c.
        /// </summary>
        private void CopyToCallout(CalloutAnnotationSettings c)
        {
            if (IsMaskVisible.TryGetValue(out var maskVisible))
                c.IsMaskVisible = maskVisible;

            if (MaskColor.TryGetValue(out var maskColor))
                c.MaskColor = maskColor;

            if (MaskOpacity.TryGetValue(out var maskOpacity))
                c.MaskOpacity = maskOpacity;

            if (MaskBlurRadius.TryGetValue(out var maskRadius))
                c.MaskBlurRadius = maskRadius;

            if (PopupStrokeColor.TryGetValue(out var popupStrokeColor))
                c.PopupStrokeColor = popupStrokeColor;

            if (PopupStrokeThickness.TryGetValue(out var popupStrokeThickness))
                c.PopupStrokeThickness = popupStrokeThickness;

            if (PopupCornerRadius.TryGetValue(out var popupCornerRadius))
                c.PopupCornerRadius = popupCornerRadius;

            if (PopupMargin.TryGetValue(out var popupMargin))
                c.PopupMargin = popupMargin;

            if (SyncAnnotations.TryGetValue(out var syncAnnotations))
                c.SyncAnnotations = syncAnnotations;

            // A null Connector clears the destination's connector. A non-null one that fails to
            // create leaves the current connector unchanged.
            if (Connector.TryCreate(out var k))
                c.Connector = k;
            else if (Connector == null) 
                c.Connector = null;

            // Uses the same rule as the connector: null clears the destination's effect, and a
            // failed creation keeps the existing effect.
            if (SourceEffect.TryCreate(out var source))
                c.SourceEffect = source;
            else if (SourceEffect == null)
                c.SourceEffect = null;

            if (PopupEffect.TryCreate(out var popup))
                c.PopupEffect = popup;
            else if (PopupEffect == null)
                c.PopupEffect = null;

            // Connector and effect options are selected by IsEquivalent. A null current value
            // matches no option because of the == true comparison.
            if (ConnectorOptions.TryCreateEach(out var connectorOptions, v => c.Connector = v, v => c.Connector?.IsEquivalent(v) == true))
                c.ConnectorOptions.SetOptions(connectorOptions);

            if (MaskBlurRadiusOptions.TryCreateEach(out var maskRadiusOptions, v => c.MaskBlurRadius = v, v => c.MaskBlurRadius.IsEquivalent(v)))
                c.MaskBlurRadiusOptions.SetOptions(maskRadiusOptions);

            if (PopupCornerRadiusOptions.TryCreateEach(out var popupCornerRadiusOptions, v => c.PopupCornerRadius = v, v => c.PopupCornerRadius.IsEquivalent(v)))
                c.PopupCornerRadiusOptions.SetOptions(popupCornerRadiusOptions);

            if (PopupEffectOptions.TryCreateEach(out var popupEffectOptions, v => c.PopupEffect = v, v => c.PopupEffect?.IsEquivalent(v) == true))
                c.PopupEffectOptions.SetOptions(popupEffectOptions);

            if (PopupStrokeThicknessOptions.TryCreateEach(out var popupStrokeThicknessOptions, v => c.PopupStrokeThickness = v, v => c.PopupStrokeThickness.IsEquivalent(v)))
                c.PopupStrokeThicknessOptions.SetOptions(popupStrokeThicknessOptions);

            if (SourceEffectOptions.TryCreateEach(out var sourceEffectOptions, v => c.SourceEffect = v, v => c.SourceEffect?.IsEquivalent(v) == true))
                c.SourceEffectOptions.SetOptions(sourceEffectOptions);

            // When the array is null the existing presets are kept. A present array replaces them
            // entirely, even when every entry is filtered out and the result is empty.
            if (CalloutStyleOptions != null)
            {
                // Null entries and entries with a null Value are skipped, and a null name becomes
                // an empty string. Applying a preset deep-copies it into c, and the preset counts
                // as selected when c is equivalent to it.
                var presets = CalloutStyleOptions
                                .WhereNotNull()
                                .Where(o => o.Value != null)
                                .Select(o => new Option<CalloutAnnotationSettings>(o.Name ?? string.Empty,
                                                                                   CreateCalloutOptions(o.Value),
                                                                                   v => v?.CopyTo(c, true),
                                                                                   v => c.IsEquivalent(v)))
                                .ToArray();
                // SetOptions receives the built presets through AsReadOnlyArray.
                c.StyleOptions.SetOptions(presets.AsReadOnlyArray());
            }
        }

        /// <summary>
        /// Materializes a nested preset DTO into a fresh callout settings object by deep copy. DTOs
        /// built by the constructor have null CalloutStyleOptions, so this nested CopyTo skips the
        /// preset step and the recursion ends here.
        /// </summary>
        private static CalloutAnnotationSettings CreateCalloutOptions(AnnotationSettingsDto dto)
        {
            var copy = new CalloutAnnotationSettings();
            dto.CopyTo(copy, true);
            return copy;
        }

        #endregion

        #region ICanCreate<ExhibitStickerSettings> Members

        /// <summary>
        /// Explicit implementation, so it is reachable only through
        /// ICanCreate&lt;ExhibitStickerSettings&gt;. It fills a new sticker through the general
        /// CopyTo dispatch, not by calling CopyToExhibitSticker directly.
        /// </summary>
        ExhibitStickerSettings ICanCreate<ExhibitStickerSettings>.Create()
        {
            var creation = new ExhibitStickerSettings();
            CopyTo(creation, true);
            return creation;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Stroke group, shared by the stroked, filled, line and text constructors and restored by
        /// CopyToStroked.
        /// </summary>
        public ValueDto<Color> StrokeColor { get; set; }

        public ValueDto<float> StrokeThickness { get; set; }

        /// <summary>
        /// Stored as a BrushDto, not a ValueDto, and turned back into a brush with TryCreate.
        /// </summary>
        public BrushDto StrokePattern { get; set; }

        public ValueDto<BlendMode> BlendMode { get; set; }

        public ValueDto<float> Opacity { get; set; }

        [XmlArrayItem("BlendModeOption")]
        public ValueOptionDto<BlendMode>[] BlendModeOptions { get; set; }

        [XmlArrayItem("StrokePatternOption")]
        public OptionDto<BrushDto>[] StrokePatternOptions { get; set; }

        [XmlArrayItem("StrokeThicknessOption")]
        public ValueOptionDto<float>[] StrokeThicknessOptions { get; set; }

        /// <summary>
        /// Fill group, restored by CopyToFilled.
        /// </summary>
        public ValueDto<Color> FillColor { get; set; }

        public BrushDto FillPattern { get; set; }

        [XmlArrayItem("FillPatternOption")]
        public OptionDto<BrushDto>[] FillPatternOptions { get; set; }

        public ValueDto<bool> UseRoundedCorners { get; set; }

        public ValueDto<Size> RoundedCornerRadius { get; set; }

        public ValueDto<bool> UseFollowAlong { get; set; }

        /// <summary>
        /// Both colour arrays use Color as their item element name, and the enclosing array element
        /// tells them apart.
        /// </summary>
        [XmlArrayItem("Color")]
        public ValueDto<Color>[] Colors { get; set; }

        [XmlArrayItem("Color")]
        public ValueDto<Color>[] RecentColors { get; set; }

        public ValueDto<Arrowhead> Arrowhead { get; set; }

        /// <summary>
        /// Holds the obscure effect strength under the BlurRadius element name.
        /// </summary>
        public ValueDto<float> BlurRadius { get; set; }

        [XmlArrayItem("BlurRadiusOption")]
        public ValueOptionDto<float>[] BlurRadiusOptions { get; set; }

        public ValueDto<bool> IsMaskVisible { get; set; }

        public ValueDto<Color> MaskColor { get; set; }

        public ValueDto<float> MaskOpacity { get; set; }

        public ValueDto<float> MaskBlurRadius { get; set; }

        public EffectDto SourceEffect { get; set; }

        /// <summary>
        /// The popup properties serialize under Callout element names; renaming these attributes
        /// would stop existing XML from loading into them.
        /// </summary>
        [XmlElement("CalloutEffect")]
        public EffectDto PopupEffect { get; set; }

        [XmlElement("CalloutStrokeColor")]
        public ValueDto<Color> PopupStrokeColor { get; set; }

        [XmlElement("CalloutStrokeThickness")]
        public ValueDto<float> PopupStrokeThickness { get; set; }

        [XmlElement("CalloutCornerRadius")]
        public ValueDto<float> PopupCornerRadius { get; set; }

        [XmlElement("CalloutMargin")]
        public ValueDto<Thickness> PopupMargin { get; set; }

        public ValueDto<bool> SyncAnnotations { get; set; }

        /// <summary>
        /// Stored as a DrawingDto; a null value clears the destination's connector on copy.
        /// </summary>
        public DrawingDto Connector { get; set; }

        [XmlArrayItem("ConnectorOption")]
        public OptionDto<DrawingDto>[] ConnectorOptions { get; set; }

        [XmlArrayItem("MaskBlurRadiusOption")]
        public ValueOptionDto<float>[] MaskBlurRadiusOptions { get; set; }

        /// <summary>
        /// The array and item names differ from the property name, so the XML uses
        /// CalloutCornerRadiusOptions with CornerRadiusOption items.
        /// </summary>
        [XmlArray("CalloutCornerRadiusOptions")]
        [XmlArrayItem("CornerRadiusOption")]
        public ValueOptionDto<float>[] PopupCornerRadiusOptions { get; set; }

        [XmlArray("CalloutEffectOptions")]
        [XmlArrayItem("CalloutEffectOption")]
        public OptionDto<EffectDto>[] PopupEffectOptions { get; set; }

        [XmlArray("CalloutStrokeThicknessOptions")]
        [XmlArrayItem("CalloutStrokeThicknessOption")]
        public ValueOptionDto<float>[] PopupStrokeThicknessOptions { get; set; }

        [XmlArrayItem("SourceEffectOption")]
        public OptionDto<EffectDto>[] SourceEffectOptions { get; set; }

        /// <summary>
        /// Nested preset DTOs: each holds a full callout description whose own preset list is null.
        /// </summary>
        [XmlArrayItem("CalloutStyleOption")]
        public OptionDto<AnnotationSettingsDto>[] CalloutStyleOptions { get; set; }

        /// <summary>
        /// Text group, restored by CopyToText; FontFamily is a plain string while the rest are
        /// wrapped values.
        /// </summary>
        public string FontFamily { get; set; }

        public ValueDto<float> FontSize { get; set; }

        public ValueDto<bool> IsBold { get; set; }

        public ValueDto<bool> IsItalic { get; set; }

        public ValueDto<bool> IsUnderlined { get; set; }

        public ValueDto<bool> IsStrikeThrough { get; set; }

        [XmlArrayItem("FontFamilyOption")]
        public OptionDto<string>[] FontFamilyOptions { get; set; }

        [XmlArrayItem("FontSizeOption")]
        public ValueOptionDto<float>[] FontSizeOptions { get; set; }

        /// <summary>
        /// Sticker group, restored by CopyToExhibitSticker together with RoundedCornerRadius and
        /// Fields.
        /// </summary>
        public ValueDto<Size> Size { get; set; }
        
        public ValueDto<Vector> Scale { get; set; }
        
        public ValueDto<AnchorPoint> ReferencePoint { get; set; }

        public ValueDto<Vector> Offset { get; set; }

        [XmlArrayItem("Field")]
        public ExhibitLabelFieldDto[] Fields { get; set; }

        #endregion
    }
}
