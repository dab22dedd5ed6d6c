/*
 * Carries toolbar settings through XML serialization. The converting constructor snapshots a live
 * IToolbarSettings into ValueDto wrappers, and CopyTo writes them back onto a settings object.
 * Four common values (visibility, side, floating, scale) are taken from every source. The button
 * and menu flags are grouped by runtime type checks against IPresentationToolbarSettings,
 * ViewerToolbarSettings, PresentationDisplayToolbarSettings and TranscriptToolbarSettings. CopyTo
 * assigns a value only when its TryGetValue succeeds, so it lays the stored values over the
 * destination and leaves its other settings as they were. Several DTO property names differ from
 * the settings properties they map to, and that mapping is written out by hand in both directions.
 */
using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

/// <summary>
/// XmlSerializer uses ToolbarSettings as the XML type name, and, with no element attributes on the
/// properties, each property's own name as its element name. Renaming a DTO property therefore
/// changes the stored XML, and files written before the rename would no longer fill it.
/// </summary>
[XmlType("ToolbarSettings")]
public class ToolbarSettingsDto : DataTransferObject<IToolbarSettings>
{
    /// <summary>
    /// XmlSerializer needs this parameterless constructor to create the object before it sets the
    /// properties it reads. Properties it finds no element for keep their default value.
    /// </summary>
    public ToolbarSettingsDto() { }
    
    /// <summary>
    /// Snapshots a settings object. Each type test below is a separate if, not else-if, so an
    /// object that matches more than one type fills every matching group. Properties of groups it
    /// does not match are left unassigned.
    /// </summary>
    public ToolbarSettingsDto(IToolbarSettings s)
    {
        // The four common values are captured for every source, whatever its concrete type, and
        // CopyTo likewise applies them to every destination.
        IsVisible = Dto.Create<bool>(s.IsVisible);
        Position = Dto.Create<Spatial.Side>(s.Position);
        IsFloating = Dto.Create<bool>(s.IsFloating);
        // UIScale is captured as the raw float, with no rounding or clamping here.
        UIScale = Dto.Create<float>(s.UIScale);
        // Presentation group, filled when the source implements IPresentationToolbarSettings. It
        // covers the flags from IsOnAirButtonVisible through IsSpotlightVisible.
        if (s is IPresentationToolbarSettings ps)
        {
            IsOnAirButtonVisible = Dto.Create(ps.IsOnAirButtonVisible);
            IsPresentationButtonVisible = Dto.Create(ps.IsPresentationButtonVisible);
            IsAspectButtonVisible = Dto.Create(ps.IsAspectButtonVisible);
            IsToggleVisiblityButtonVisible = Dto.Create(ps.IsToggleVisiblityButtonVisible);
            // DTO and settings names differ here: IsBlankScreenButtonVisible holds
            // IsBlankActivePaneButtonVisible, and the next line stores IsToggleVideoButtonVisible
            // as IsBlankVideoButtonVisible. CopyTo reverses the same pairs, so a change on one
            // side must be mirrored on the other.
            IsBlankScreenButtonVisible = Dto.Create(ps.IsBlankActivePaneButtonVisible);
            IsBlankVideoButtonVisible = Dto.Create(ps.IsToggleVideoButtonVisible);
            IsAddToTargetNotebookButtonVisible = Dto.Create(ps.IsAddToTargetNotebookButtonVisible);
            IsSaveAnnotationButtonVisible = Dto.Create(ps.IsSaveAnnotationButtonVisible);
            IsUpdateAnnotationButtonVisible = Dto.Create(ps.IsUpdateAnnotationButtonVisible);
            // The settings' IsZoomButtonVisible is stored under the DTO name
            // IsZoomPageButtonVisible.
            IsZoomPageButtonVisible = Dto.Create(ps.IsZoomButtonVisible);
            IsFullWidthButtonVisible = Dto.Create(ps.IsFullWidthButtonVisible);
            IsFullHeightButtonVisible = Dto.Create(ps.IsFullHeightButtonVisible);
            IsSplitScreenButtonVisible = Dto.Create(ps.IsSplitScreenButtonVisible);
            IsCalloutButtonVisible = Dto.Create(ps.IsCalloutButtonVisible);
            IsHighlightButtonVisible = Dto.Create(ps.IsHighlightButtonVisible);
            IsLineButtonVisible = Dto.Create(ps.IsLineButtonVisible);
            IsRectangleButtonVisible = Dto.Create(ps.IsRectangleButtonVisible);
            IsEllipseButtonVisible = Dto.Create(ps.IsEllipseButtonVisible);
            IsPolygonButtonVisible = Dto.Create(ps.IsPolygonButtonVisible);
            IsTextButtonVisible = Dto.Create(ps.IsTextButtonVisible);
            IsSelectButtonVisible = Dto.Create(ps.IsSelectButtonVisible);
            IsEraseButtonVisible = Dto.Create(ps.IsEraseButtonVisible);
            IsStampButtonVisible = Dto.Create(ps.IsStampButtonVisible);
            IsBlurButtonVisible = Dto.Create(ps.IsBlurButtonVisible);
            // The settings' rotate-media flags are stored as IsRotatePageLeftButtonVisible and
            // IsRotatePageRightButtonVisible.
            IsRotatePageLeftButtonVisible = Dto.Create(ps.IsRotateMediaLeftButtonVisible);
            IsRotatePageRightButtonVisible = Dto.Create(ps.IsRotateMediaRightButtonVisible);
            IsPublishLockButtonVisible = Dto.Create(ps.IsPublishLockButtonVisible);
            // These three DTO names drop the word Button: IsMagnifierButtonVisible becomes
            // IsMagnifierVisible, and the laser pointer and spotlight flags follow the same
            // pattern.
            IsMagnifierVisible = Dto.Create(ps.IsMagnifierButtonVisible);
            IsLaserPointerVisible = Dto.Create(ps.IsLaserPointerButtonVisible);
            IsSpotlightVisible = Dto.Create(ps.IsSpotlightButtonVisible);
        }
        // Viewer group: the concrete ViewerToolbarSettings type contributes the play-clip flag
        // here.
        if (s is ViewerToolbarSettings vs)
        {
            IsPlayClipButtonVisible = Dto.Create(vs.IsPlayClipButtonVisible);
        }
        // Playback group, taken from PresentationDisplayToolbarSettings: the transport buttons
        // from seek-to-begin to seek-to-end, plus the notebook menu flag.
        if (s is PresentationDisplayToolbarSettings ms)
        {
            IsSeekToBeginButtonVisible = Dto.Create(ms.IsSeekToBeginButtonVisible);
            IsFastReverseButtonVisible = Dto.Create(ms.IsFastReverseButtonVisible);
            IsSlowReverseButtonVisible = Dto.Create(ms.IsSlowReverseButtonVisible);
            IsFrameStepBackwardButtonVisible = Dto.Create(ms.IsFrameStepBackwardButtonVisible);
            IsPlayButtonVisible = Dto.Create(ms.IsPlayButtonVisible);
            IsFrameStepForwardButtonVisible = Dto.Create(ms.IsFrameStepForwardButtonVisible);
            IsSlowForwardButtonVisible = Dto.Create(ms.IsSlowForwardButtonVisible);
            IsFastForwardButtonVisible = Dto.Create(ms.IsFastForwardButtonVisible);
            IsSeekToEndButtonVisible = Dto.Create(ms.IsSeekToEndButtonVisible);
            IsNotebookMenuVisible = Dto.Create(ms.IsNotebookMenuVisible);
        }
        // Transcript group, taken from TranscriptToolbarSettings; property names match the
        // settings one for one.
        if (s is TranscriptToolbarSettings ts)
        {
            IsPublishButtonVisible = Dto.Create(ts.IsPublishButtonVisible);
            IsPreviewSelectionButtonVisible = Dto.Create(ts.IsPreviewSelectionButtonVisible);
            IsAddSelectionButtonVisible = Dto.Create(ts.IsAddSelectionButtonVisible);
            IsAddFullTranscriptAsNewListButtonVisible = Dto.Create(ts.IsAddFullTranscriptAsNewListButtonVisible);
            IsPinTranscriptButtonVisible = Dto.Create(ts.IsPinTranscriptButtonVisible);
            IsTextSizeMenuVisible = Dto.Create(ts.IsTextSizeMenuVisible);
            IsDepositionListVisible = Dto.Create(ts.IsDepositionListVisible);
            IsHighlighterListVisible = Dto.Create(ts.IsHighlighterListVisible);
            IsShowHideColumnMenuVisible = Dto.Create(ts.IsShowHideColumnMenuVisible);
            IsGoToFieldVisible = Dto.Create(ts.IsGoToFieldVisible);
            IsSearchFieldVisible = Dto.Create(ts.IsSearchFieldVisible);
            IsFindPreviousDefault = Dto.Create(ts.IsFindPreviousDefault);
        }
    }

    /// <summary>
    /// Writes the stored values onto destination. A value whose TryGetValue reports nothing leaves
    /// the matching destination setting unchanged. Groups are chosen by destination's runtime type,
    /// not by the type the DTO was built from. Values captured from a source of one type are
    /// written only into the groups that destination matches.
    /// </summary>
    public override void CopyTo(IToolbarSettings destination, bool deepCopy = false)
    {
        // The common values apply to any IToolbarSettings destination. Example: if IsVisible
        // yields false and UIScale yields nothing, the toolbar is hidden and destination keeps its
        // current scale.
        if (IsVisible.TryGetValue(out bool isVisible))
        {
            destination.IsVisible = isVisible;
        }
        
        // Position is a Spatial.Side and UIScale a float. Both pass through as stored, with no
        // range or enum check in this method.
        if (Position.TryGetValue(out Spatial.Side position))
        {
            destination.Position = position;
        }
        
        if (UIScale.TryGetValue(out float uiScale))
        {
            destination.UIScale = uiScale;
        }

        if (IsFloating.TryGetValue(out bool isFloating))
        {
            destination.IsFloating = isFloating;
        }
        
        // Presentation group, written back using the constructor's name pairs in reverse.
        if (destination is IPresentationToolbarSettings ps) 
        {
            if (IsOnAirButtonVisible.TryGetValue(out bool onAirVisible))
            {
                ps.IsOnAirButtonVisible = onAirVisible;
            }
            
            if (IsPresentationButtonVisible.TryGetValue(out bool presentationVisible))
            {
                ps.IsPresentationButtonVisible = presentationVisible;
            }
            
            if (IsAspectButtonVisible.TryGetValue(out bool aspectVisible))
            {
                ps.IsAspectButtonVisible = aspectVisible;
            }
            
            if (IsToggleVisiblityButtonVisible.TryGetValue(out bool toggleVisible))
            {
                ps.IsToggleVisiblityButtonVisible = toggleVisible;
            }
            
            // This reverses the constructor's renames: IsBlankScreenButtonVisible goes to
            // IsBlankActivePaneButtonVisible, and the next block sends IsBlankVideoButtonVisible
            // to IsToggleVideoButtonVisible.
            if (IsBlankScreenButtonVisible.TryGetValue(out bool blankScreenVisible))
            {
                ps.IsBlankActivePaneButtonVisible = blankScreenVisible;
            }
            
            if (IsBlankVideoButtonVisible.TryGetValue(out bool blankVideoVisible))
            {
                ps.IsToggleVideoButtonVisible = blankVideoVisible;
            }
            
            if (IsAddToTargetNotebookButtonVisible.TryGetValue(out bool addToTargetVisible))
            {
                ps.IsAddToTargetNotebookButtonVisible = addToTargetVisible;
            }
            
            if (IsSaveAnnotationButtonVisible.TryGetValue(out bool saveAnnotationVisible))
            {
                ps.IsSaveAnnotationButtonVisible = saveAnnotationVisible;
            }
            
            if (IsUpdateAnnotationButtonVisible.TryGetValue(out bool updateAnnotationVisible))
            {
                ps.IsUpdateAnnotationButtonVisible = updateAnnotationVisible;
            }
            
            // IsZoomPageButtonVisible feeds the settings' IsZoomButtonVisible.
            if (IsZoomPageButtonVisible.TryGetValue(out bool zoomPageVisible))
            {
				ps.IsZoomButtonVisible = zoomPageVisible;
            }
            
            if (IsFullWidthButtonVisible.TryGetValue(out bool fullWidthVisible))
            {
                ps.IsFullWidthButtonVisible = fullWidthVisible;
            }
            
            if (IsFullHeightButtonVisible.TryGetValue(out bool fullHeightVisible))
            {
                ps.IsFullHeightButtonVisible = fullHeightVisible;
            }
            
            if (IsSplitScreenButtonVisible.TryGetValue(out bool splitScreenVisible))
            {
                ps.IsSplitScreenButtonVisible = splitScreenVisible;
            }
            
            if (IsCalloutButtonVisible.TryGetValue(out bool calloutVisible))
            {
                ps.IsCalloutButtonVisible = calloutVisible;
            }
            
            if (IsHighlightButtonVisible.TryGetValue(out bool highlightVisible))
            {
                ps.IsHighlightButtonVisible = highlightVisible;
            }
            
            if (IsLineButtonVisible.TryGetValue(out bool lineVisible))
            {
                ps.IsLineButtonVisible = lineVisible;
            }
            
            if (IsRectangleButtonVisible.TryGetValue(out bool rectangleVisible))
            {
                ps.IsRectangleButtonVisible = rectangleVisible;
            }
            
            if (IsEllipseButtonVisible.TryGetValue(out bool ellipseVisible))
            {
                ps.IsEllipseButtonVisible = ellipseVisible;
            }
            
            if (IsPolygonButtonVisible.TryGetValue(out bool polygonVisible))
            {
                ps.IsPolygonButtonVisible = polygonVisible;
            }
            
            if (IsTextButtonVisible.TryGetValue(out bool textVisible))
            {
                ps.IsTextButtonVisible = textVisible;
            }
            
            if (IsSelectButtonVisible.TryGetValue(out bool selectVisible))
            {
                ps.IsSelectButtonVisible = selectVisible;
            }
            
            if (IsEraseButtonVisible.TryGetValue(out bool eraseVisible))
            {
                ps.IsEraseButtonVisible = eraseVisible;
            }
            
            if (IsStampButtonVisible.TryGetValue(out bool stampVisible))
            {
                ps.IsStampButtonVisible = stampVisible;
            }
            
            if (IsBlurButtonVisible.TryGetValue(out bool blurVisible))
            {
                ps.IsBlurButtonVisible = blurVisible;
            }
            
            // The page-named DTO values feed the settings' rotate-media flags, left here and right
            // below.
            if (IsRotatePageLeftButtonVisible.TryGetValue(out bool rotatePageLeftVisible))
            {
                ps.IsRotateMediaLeftButtonVisible = rotatePageLeftVisible;
            }
            
            if (IsRotatePageRightButtonVisible.TryGetValue(out bool rotatePageRightVisible))
            {
                ps.IsRotateMediaRightButtonVisible = rotatePageRightVisible;
            }
            
            if (IsPublishLockButtonVisible.TryGetValue(out bool publishLockVisible))
            {
                ps.IsPublishLockButtonVisible = publishLockVisible;
            }
            
            // The DTO names without Button map back to IsMagnifierButtonVisible,
            // IsLaserPointerButtonVisible and IsSpotlightButtonVisible.
            if (IsMagnifierVisible.TryGetValue(out bool isMagnifierVisible))
            {
                ps.IsMagnifierButtonVisible = isMagnifierVisible;
            }
            
            if (IsLaserPointerVisible.TryGetValue(out bool isLaserPointerVisible))
            {
                ps.IsLaserPointerButtonVisible = isLaserPointerVisible;
            }
            
            if (IsSpotlightVisible.TryGetValue(out bool isSpotlightVisible))
            {
                ps.IsSpotlightButtonVisible = isSpotlightVisible;
            }
        }
        
        // As in the constructor, the type tests are independent, so a destination matching several
        // types receives every matching group.
        if (destination is ViewerToolbarSettings vs)
        {
            if (IsPlayClipButtonVisible.TryGetValue(out bool playClipVisible))
            {
                vs.IsPlayClipButtonVisible = playClipVisible;
            }
        }
        
        // Playback group for PresentationDisplayToolbarSettings destinations; names match the DTO
        // one for one.
        if (destination is PresentationDisplayToolbarSettings ms)
        {
            if (IsSeekToBeginButtonVisible.TryGetValue(out bool seekBeginVisible))
            {
                ms.IsSeekToBeginButtonVisible = seekBeginVisible;
            }
            
            if (IsFastReverseButtonVisible.TryGetValue(out bool fastReverseToBeginVisible))
            {
                ms.IsFastReverseButtonVisible = fastReverseToBeginVisible;
            }
            
            if (IsSlowReverseButtonVisible.TryGetValue(out bool slowReverseVisible))
            {
                ms.IsSlowReverseButtonVisible = slowReverseVisible;
            }
            
            if (IsFrameStepBackwardButtonVisible.TryGetValue(out bool stepBackVisible))
            {
                ms.IsFrameStepBackwardButtonVisible = stepBackVisible;
            }
            
            if (IsPlayButtonVisible.TryGetValue(out bool playVisible))
            {
                ms.IsPlayButtonVisible = playVisible;
            }
            
            if (IsFrameStepForwardButtonVisible.TryGetValue(out bool stepForwardVisible))
            {
                ms.IsFrameStepForwardButtonVisible = stepForwardVisible;
            }
            
            if (IsSlowForwardButtonVisible.TryGetValue(out bool slowForwardVisible))
            {
                ms.IsSlowForwardButtonVisible = slowForwardVisible;
            }
            
            if (IsFastForwardButtonVisible.TryGetValue(out bool fastForwardVisible))
            {
                ms.IsFastForwardButtonVisible = fastForwardVisible;
            }
            
            if (IsSeekToEndButtonVisible.TryGetValue(out bool seekEndVisible))
            {
                ms.IsSeekToEndButtonVisible = seekEndVisible;
            }
            
            if (IsNotebookMenuVisible.TryGetValue(out bool notebookMenuVisible))
            {
                ms.IsNotebookMenuVisible = notebookMenuVisible;
            }
        }
        
        // Transcript group for TranscriptToolbarSettings destinations; names match one for one.
        if (destination is TranscriptToolbarSettings ts)
        {
            if (IsPublishButtonVisible.TryGetValue(out bool publishVisible))
            {
                ts.IsPublishButtonVisible = publishVisible;
            }
            
            if (IsPreviewSelectionButtonVisible.TryGetValue(out bool previewSelectionVisible))
            {
                ts.IsPreviewSelectionButtonVisible = previewSelectionVisible;
            }
            
            if (IsAddSelectionButtonVisible.TryGetValue(out bool addSelectionVisible))
            {
                ts.IsAddSelectionButtonVisible = addSelectionVisible;
            }
            
            if (IsAddFullTranscriptAsNewListButtonVisible.TryGetValue(out bool addAllVisible))
            {
                ts.IsAddFullTranscriptAsNewListButtonVisible = addAllVisible;
            }
            
            if (IsPinTranscriptButtonVisible.TryGetValue(out bool pinVisible))
            {
                ts.IsPinTranscriptButtonVisible = pinVisible;
            }
            
            if (IsTextSizeMenuVisible.TryGetValue(out bool textSizeVisible))
            {
                ts.IsTextSizeMenuVisible = textSizeVisible;
            }
            
            if (IsDepositionListVisible.TryGetValue(out bool depositionVisible))
            {
                ts.IsDepositionListVisible = depositionVisible;
            }
            
            if (IsHighlighterListVisible.TryGetValue(out bool highlighterVisible))
            {
                ts.IsHighlighterListVisible = highlighterVisible;
            }
            
            if (IsShowHideColumnMenuVisible.TryGetValue(out bool showHideColumnVisible))
            {
                ts.IsShowHideColumnMenuVisible = showHideColumnVisible;
            }
            
            if (IsGoToFieldVisible.TryGetValue(out bool goToFieldVisible))
            {
                ts.IsGoToFieldVisible = goToFieldVisible;
            }
            
            if (IsSearchFieldVisible.TryGetValue(out bool searchFieldVisible))
            {
                ts.IsSearchFieldVisible = searchFieldVisible;
            }
            
            if (IsFindPreviousDefault.TryGetValue(out bool findPreviousDefault))
            {
                ts.IsFindPreviousDefault = findPreviousDefault;
            }
        }
    }

    /// <summary>
    /// Each property wraps one setting in a ValueDto, and CopyTo applies it only when its
    /// TryGetValue succeeds. These first four are the common values filled for every source.
    /// </summary>
    public ValueDto<bool> IsVisible { get; set; }
    public ValueDto<Spatial.Side> Position { get; set; }
    public ValueDto<bool> IsFloating { get; set; }
    public ValueDto<float> UIScale { get; set; }
    /// <summary>
    /// Presentation group properties, filled and applied only for IPresentationToolbarSettings. The
    /// magnifier, laser pointer and spotlight flags of the same group are declared at the end of
    /// the class.
    /// </summary>
    public ValueDto<bool> IsOnAirButtonVisible { get; set; }
    public ValueDto<bool> IsPresentationButtonVisible { get; set; }
    public ValueDto<bool> IsAspectButtonVisible { get; set; }
    public ValueDto<bool> IsToggleVisiblityButtonVisible { get; set; }
    public ValueDto<bool> IsBlankScreenButtonVisible { get; set; }
    public ValueDto<bool> IsBlankVideoButtonVisible { get; set; }
    public ValueDto<bool> IsAddToTargetNotebookButtonVisible { get; set; }
    public ValueDto<bool> IsSaveAnnotationButtonVisible { get; set; }
    public ValueDto<bool> IsUpdateAnnotationButtonVisible { get; set; }
    public ValueDto<bool> IsZoomPageButtonVisible { get; set; }
    public ValueDto<bool> IsFullWidthButtonVisible { get; set; }
    public ValueDto<bool> IsFullHeightButtonVisible { get; set; }
    public ValueDto<bool> IsSplitScreenButtonVisible { get; set; }
    public ValueDto<bool> IsCalloutButtonVisible { get; set; }
    public ValueDto<bool> IsHighlightButtonVisible { get; set; }
    public ValueDto<bool> IsLineButtonVisible { get; set; }
    public ValueDto<bool> IsRectangleButtonVisible { get; set; }
    public ValueDto<bool> IsEllipseButtonVisible { get; set; }
    public ValueDto<bool> IsPolygonButtonVisible { get; set; }
    public ValueDto<bool> IsTextButtonVisible { get; set; }
    public ValueDto<bool> IsSelectButtonVisible { get; set; }
    public ValueDto<bool> IsEraseButtonVisible { get; set; }
    public ValueDto<bool> IsStampButtonVisible { get; set; }
    public ValueDto<bool> IsBlurButtonVisible { get; set; }
    public ValueDto<bool> IsRotatePageLeftButtonVisible { get; set; }
    public ValueDto<bool> IsRotatePageRightButtonVisible { get; set; }
    public ValueDto<bool> IsPublishLockButtonVisible { get; set; }
    public ValueDto<bool> IsZoomVideoButtonVisible { get; set; }
    /// <summary>
    /// Filled and applied only for ViewerToolbarSettings.
    /// </summary>
    public ValueDto<bool> IsPlayClipButtonVisible { get; set; }
    public ValueDto<bool> IsRotateVideoLeftButtonVisible { get; set; }
    public ValueDto<bool> IsRotateVideoRightButtonVisible { get; set; }
    /// <summary>
    /// Playback group, used only with PresentationDisplayToolbarSettings.
    /// </summary>
    public ValueDto<bool> IsSeekToBeginButtonVisible { get; set; }
    public ValueDto<bool> IsFastReverseButtonVisible { get; set; }
    public ValueDto<bool> IsSlowReverseButtonVisible { get; set; }
    public ValueDto<bool> IsFrameStepBackwardButtonVisible { get; set; }
    public ValueDto<bool> IsPlayButtonVisible { get; set; }
    public ValueDto<bool> IsFrameStepForwardButtonVisible { get; set; }
    public ValueDto<bool> IsSlowForwardButtonVisible { get; set; }
    public ValueDto<bool> IsFastForwardButtonVisible { get; set; }
    public ValueDto<bool> IsSeekToEndButtonVisible { get; set; }
    public ValueDto<bool> IsNotebookMenuVisible { get; set; }
    /// <summary>
    /// Transcript group, used only with TranscriptToolbarSettings.
    /// </summary>
    public ValueDto<bool> IsPublishButtonVisible { get; set; }
    public ValueDto<bool> IsPreviewSelectionButtonVisible { get; set; }
    public ValueDto<bool> IsAddSelectionButtonVisible { get; set; }
    public ValueDto<bool> IsAddFullTranscriptAsNewListButtonVisible { get; set; }
    public ValueDto<bool> IsPinTranscriptButtonVisible { get; set; }
    public ValueDto<bool> IsTextSizeMenuVisible { get; set; }
    public ValueDto<bool> IsDepositionListVisible { get; set; }
    public ValueDto<bool> IsHighlighterListVisible { get; set; }
    public ValueDto<bool> IsShowHideColumnMenuVisible { get; set; }
    public ValueDto<bool> IsGoToFieldVisible { get; set; }
    public ValueDto<bool> IsSearchFieldVisible { get; set; }
    public ValueDto<bool> IsFindPreviousDefault { get; set; }
    /// <summary>
    /// These three belong to the presentation group despite their position: they are filled and
    /// applied in the IPresentationToolbarSettings blocks.
    /// </summary>
    public ValueDto<bool> IsMagnifierVisible { get; set; }
    public ValueDto<bool> IsLaserPointerVisible { get; set; }
    public ValueDto<bool> IsSpotlightVisible { get; set; }
}
