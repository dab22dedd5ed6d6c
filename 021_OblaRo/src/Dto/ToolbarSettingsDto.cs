using System.Xml.Serialization;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto;

/// <summary>
/// Common, toolbar settings (inherited by various object types in this assembly).
/// </summary>
[XmlType("ToolbarSettings")]
public class ToolbarSettingsDto : DataTransferObject<IToolbarSettings>
{
    /// <summary>
    /// Creates an empty <see cref="ToolbarSettingsDto" />.
    /// </summary>
    public ToolbarSettingsDto()
    {
    }

    /// <summary>
    /// Creates a <see cref="ToolbarSettingsDto" /> based on the values of an <see cref="IToolbarSettings" />.
    /// </summary>
    /// <param name="s">
    /// An <see cref="IToolbarSettings" />.
    /// </param>
    /// <remarks>
    /// If you pass a type that inherits from the specified interface, we'll cast it and store the additional information.
    /// </remarks>
    public ToolbarSettingsDto(IToolbarSettings s)
    {
        // Members every toolbar shares are captured from any IToolbarSettings. The button groups
        // below depend on the runtime type of s, and properties of groups that do not match are
        // left unset.
        IsVisible = Dto.Create(s.IsVisible);
        Position = Dto.Create(s.Position);
        IsFloating = Dto.Create(s.IsFloating);
        UIScale = Dto.Create(s.UIScale);

        // The type checks are separate ifs rather than an else-if chain, so a settings object that
        // passes several of them fills every matching group. Keep them separate when adding a
        // toolbar type that extends another.
        if (s is IPresentationToolbarSettings ps)
        {
            IsOnAirButtonVisible = Dto.Create(ps.IsOnAirButtonVisible);
            IsPresentationButtonVisible = Dto.Create(ps.IsPresentationButtonVisible);
            IsAspectButtonVisible = Dto.Create(ps.IsAspectButtonVisible);
            IsToggleVisiblityButtonVisible = Dto.Create(ps.IsToggleVisiblityButtonVisible);
            // Several DTO property names differ from the live property they hold, as here, where
            // blank screen holds the blank active pane button. XmlSerializer uses the DTO property
            // name as the element name. Renaming the DTO property to match would change the stored
            // XML, and values saved under the old name would no longer be read. Change a mapping
            // only together with its partner in CopyTo.
            IsBlankScreenButtonVisible = Dto.Create(ps.IsBlankActivePaneButtonVisible);
            // Stored as blank video but read from the toggle video button. CopyTo writes it back
            // to that same live property.
            IsBlankVideoButtonVisible = Dto.Create(ps.IsToggleVideoButtonVisible);
            IsAddToTargetNotebookButtonVisible = Dto.Create(ps.IsAddToTargetNotebookButtonVisible);
            IsSaveAnnotationButtonVisible = Dto.Create(ps.IsSaveAnnotationButtonVisible);
            IsUpdateAnnotationButtonVisible = Dto.Create(ps.IsUpdateAnnotationButtonVisible);
            // The zoom page entry holds the live zoom button.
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
            // Page rotation in the DTO holds media rotation on the live settings, for both left
            // and right.
            IsRotatePageLeftButtonVisible = Dto.Create(ps.IsRotateMediaLeftButtonVisible);
            IsRotatePageRightButtonVisible = Dto.Create(ps.IsRotateMediaRightButtonVisible);
            IsPublishLockButtonVisible = Dto.Create(ps.IsPublishLockButtonVisible);
            // The magnifier and laser pointer entries drop the "Button" suffix that the live
            // properties carry. The element names stay as written.
            IsMagnifierVisible = Dto.Create(ps.IsMagnifierButtonVisible);
            IsLaserPointerVisible = Dto.Create(ps.IsLaserPointerButtonVisible);
        }

        // Only the play clip button is taken from a viewer toolbar. A toolbar of any other type
        // leaves it unset.
        if (s is ViewerToolbarSettings vs)
        {
            IsPlayClipButtonVisible = Dto.Create(vs.IsPlayClipButtonVisible);
        }

        // Transport buttons and the notebook menu come only from a presentation display toolbar.
        if (s is PresentationDisplayToolbarSettings ps2)
        {
            IsSeekToBeginButtonVisible = Dto.Create(ps2.IsSeekToBeginButtonVisible);
            IsFastReverseButtonVisible = Dto.Create(ps2.IsFastReverseButtonVisible);
            IsSlowReverseButtonVisible = Dto.Create(ps2.IsSlowReverseButtonVisible);
            IsFrameStepBackwardButtonVisible = Dto.Create(ps2.IsFrameStepBackwardButtonVisible);
            IsPlayButtonVisible = Dto.Create(ps2.IsPlayButtonVisible);
            IsFrameStepForwardButtonVisible = Dto.Create(ps2.IsFrameStepForwardButtonVisible);
            IsSlowForwardButtonVisible = Dto.Create(ps2.IsSlowForwardButtonVisible);
            IsFastForwardButtonVisible = Dto.Create(ps2.IsFastForwardButtonVisible);
            IsSeekToEndButtonVisible = Dto.Create(ps2.IsSeekToEndButtonVisible);
            IsNotebookMenuVisible = Dto.Create(ps2.IsNotebookMenuVisible);
        }

        // Transcript controls are filled only when s is a TranscriptToolbarSettings.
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
        }
    }

    /// <see cref="DataTransferObject{IToolbarSettings}.CopyTo(IToolbarSettings, bool)" />
    public override void CopyTo(IToolbarSettings destination, bool deepCopy = false)
    {
        // Each value is written only when it holds one. A value absent from the DTO therefore
        // leaves the destination's current setting in place instead of resetting it. The same rule
        // applies to every group below.
        if (IsVisible.TryGetValue(out var isVisible))
            destination.IsVisible = isVisible;

        if (Position.TryGetValue(out var position))
            destination.Position = position;

        if (UIScale.TryGetValue(out var uiScale))
            destination.UIScale = uiScale;

        if (IsFloating.TryGetValue(out var isFloating))
            destination.IsFloating = isFloating;

        // Groups are chosen by the destination's type, not by the type the DTO was captured from.
        // Applying a DTO taken from one toolbar type to another writes only the groups the
        // destination supports.
        if (destination is IPresentationToolbarSettings ps)
        {
            if (IsOnAirButtonVisible.TryGetValue(out var isOnAirVisible))
                ps.IsOnAirButtonVisible = isOnAirVisible;

            if (IsPresentationButtonVisible.TryGetValue(out var isPresentationButtonVisible))
                ps.IsPresentationButtonVisible = isPresentationButtonVisible;

            if (IsAspectButtonVisible.TryGetValue(out var isAspectButtonVisible))
                ps.IsAspectButtonVisible = isAspectButtonVisible;

            if (IsToggleVisiblityButtonVisible.TryGetValue(out var isToggleVisiblityButtonVisible))
                ps.IsToggleVisiblityButtonVisible = isToggleVisiblityButtonVisible;

            // This reverses the constructor mapping: the blank screen entry sets the blank active
            // pane button.
            if (IsBlankScreenButtonVisible.TryGetValue(out var isBlankScreenButtonVisible))
                ps.IsBlankActivePaneButtonVisible = isBlankScreenButtonVisible;

            // The blank video entry sets the toggle video button.
            if (IsBlankVideoButtonVisible.TryGetValue(out var isBlankVideoButtonVisible))
                ps.IsToggleVideoButtonVisible = isBlankVideoButtonVisible;

            if (IsAddToTargetNotebookButtonVisible.TryGetValue(out var isAddToTargetNotebookButtonVisible))
                ps.IsAddToTargetNotebookButtonVisible = isAddToTargetNotebookButtonVisible;

            if (IsSaveAnnotationButtonVisible.TryGetValue(out var isSaveAnnotationButtonVisible))
                ps.IsSaveAnnotationButtonVisible = isSaveAnnotationButtonVisible;

            if (IsUpdateAnnotationButtonVisible.TryGetValue(out var isUpdateAnnotationButtonVisible))
                ps.IsUpdateAnnotationButtonVisible = isUpdateAnnotationButtonVisible;

            // The zoom page entry sets the live zoom button.
            if (IsZoomPageButtonVisible.TryGetValue(out var isZoomPageButtonVisible))
                ps.IsZoomButtonVisible = isZoomPageButtonVisible;

            if (IsFullWidthButtonVisible.TryGetValue(out var isFullWidthButtonVisible))
                ps.IsFullWidthButtonVisible = isFullWidthButtonVisible;

            if (IsFullHeightButtonVisible.TryGetValue(out var isFullHeightButtonVisible))
                ps.IsFullHeightButtonVisible = isFullHeightButtonVisible;

            if (IsSplitScreenButtonVisible.TryGetValue(out var isSplitScreenButtonVisible))
                ps.IsSplitScreenButtonVisible = isSplitScreenButtonVisible;

            if (IsCalloutButtonVisible.TryGetValue(out var isCalloutButtonVisible))
                ps.IsCalloutButtonVisible = isCalloutButtonVisible;

            if (IsHighlightButtonVisible.TryGetValue(out var isHighlightButtonVisible))
                ps.IsHighlightButtonVisible = isHighlightButtonVisible;

            if (IsLineButtonVisible.TryGetValue(out var isLineButtonVisible))
                ps.IsLineButtonVisible = isLineButtonVisible;

            if (IsRectangleButtonVisible.TryGetValue(out var isRectangleButtonVisible))
                ps.IsRectangleButtonVisible = isRectangleButtonVisible;

            if (IsEllipseButtonVisible.TryGetValue(out var isEllipseButtonVisible))
                ps.IsEllipseButtonVisible = isEllipseButtonVisible;

            if (IsPolygonButtonVisible.TryGetValue(out var isPolygonButtonVisible))
                ps.IsPolygonButtonVisible = isPolygonButtonVisible;

            if (IsTextButtonVisible.TryGetValue(out var isTextButtonVisible))
                ps.IsTextButtonVisible = isTextButtonVisible;

            if (IsSelectButtonVisible.TryGetValue(out var isSelectButtonVisible))
                ps.IsSelectButtonVisible = isSelectButtonVisible;

            if (IsEraseButtonVisible.TryGetValue(out var isEraseButtonVisible))
                ps.IsEraseButtonVisible = isEraseButtonVisible;

            if (IsStampButtonVisible.TryGetValue(out var isStampButtonVisible))
                ps.IsStampButtonVisible = isStampButtonVisible;

            if (IsBlurButtonVisible.TryGetValue(out var isBlurButtonVisible))
                ps.IsBlurButtonVisible = isBlurButtonVisible;

            // The page rotation entries set the media rotation buttons.
            if (IsRotatePageLeftButtonVisible.TryGetValue(out var isRotatePageLeftButtonVisible))
                ps.IsRotateMediaLeftButtonVisible = isRotatePageLeftButtonVisible;

            if (IsRotatePageRightButtonVisible.TryGetValue(out var isRotatePageRightButtonVisible))
                ps.IsRotateMediaRightButtonVisible = isRotatePageRightButtonVisible;

            if (IsPublishLockButtonVisible.TryGetValue(out var isPublishLockButtonVisible))
                ps.IsPublishLockButtonVisible = isPublishLockButtonVisible;

            // The magnifier and laser pointer entries set the live properties that end in
            // "Button".
            if (IsMagnifierVisible.TryGetValue(out var isMagnifierVisible))
                ps.IsMagnifierButtonVisible = isMagnifierVisible;

            if (IsLaserPointerVisible.TryGetValue(out var isLaserPointerVisible))
                ps.IsLaserPointerButtonVisible = isLaserPointerVisible;
        }

        // As in the constructor, these checks are independent, so a destination matching several
        // types receives each matching group.
        if (destination is ViewerToolbarSettings vs)
        {
            if (IsPlayClipButtonVisible.TryGetValue(out var isPlayClipButtonVisible))
                vs.IsPlayClipButtonVisible = isPlayClipButtonVisible;
        }

        if (destination is PresentationDisplayToolbarSettings ps2)
        {
            if (IsSeekToBeginButtonVisible.TryGetValue(out var isSeekToBeginButtonVisible))
                ps2.IsSeekToBeginButtonVisible = isSeekToBeginButtonVisible;

            if (IsFastReverseButtonVisible.TryGetValue(out var isFastReverseButtonVisible))
                ps2.IsFastReverseButtonVisible = isFastReverseButtonVisible;

            if (IsSlowReverseButtonVisible.TryGetValue(out var isSlowReverseButtonVisible))
                ps2.IsSlowReverseButtonVisible = isSlowReverseButtonVisible;

            if (IsFrameStepBackwardButtonVisible.TryGetValue(out var isFrameStepBackwardButtonVisible))
                ps2.IsFrameStepBackwardButtonVisible = isFrameStepBackwardButtonVisible;

            if (IsPlayButtonVisible.TryGetValue(out var isPlayButtonVisible))
                ps2.IsPlayButtonVisible = isPlayButtonVisible;

            if (IsFrameStepForwardButtonVisible.TryGetValue(out var isFrameStepForwardButtonVisible))
                ps2.IsFrameStepForwardButtonVisible = isFrameStepForwardButtonVisible;

            if (IsSlowForwardButtonVisible.TryGetValue(out var isSlowForwardButtonVisible))
                ps2.IsSlowForwardButtonVisible = isSlowForwardButtonVisible;

            if (IsFastForwardButtonVisible.TryGetValue(out var isFastForwardButtonVisible))
                ps2.IsFastForwardButtonVisible = isFastForwardButtonVisible;

            if (IsSeekToEndButtonVisible.TryGetValue(out var isSeekToEndButtonVisible))
                ps2.IsSeekToEndButtonVisible = isSeekToEndButtonVisible;

            if (IsNotebookMenuVisible.TryGetValue(out var isNotebookMenuVisible))
                ps2.IsNotebookMenuVisible = isNotebookMenuVisible;
        }

        if (destination is TranscriptToolbarSettings ts)
        {
            if (IsPublishButtonVisible.TryGetValue(out var isPublishButtonVisible))
                ts.IsPublishButtonVisible = isPublishButtonVisible;

            if (IsPreviewSelectionButtonVisible.TryGetValue(out var isPreviewSelectionButtonVisible))
                ts.IsPreviewSelectionButtonVisible = isPreviewSelectionButtonVisible;

            if (IsAddSelectionButtonVisible.TryGetValue(out var isAddSelectionButtonVisible))
                ts.IsAddSelectionButtonVisible = isAddSelectionButtonVisible;

            if (IsAddFullTranscriptAsNewListButtonVisible.TryGetValue(out var isAddFullTranscriptAsNewListButtonVisible))
                ts.IsAddFullTranscriptAsNewListButtonVisible = isAddFullTranscriptAsNewListButtonVisible;

            if (IsPinTranscriptButtonVisible.TryGetValue(out var isPinTranscriptButtonVisible))
                ts.IsPinTranscriptButtonVisible = isPinTranscriptButtonVisible;

            if (IsTextSizeMenuVisible.TryGetValue(out var isTextSizeMenuVisible))
                ts.IsTextSizeMenuVisible = isTextSizeMenuVisible;

            if (IsDepositionListVisible.TryGetValue(out var isDepositionListVisible))
                ts.IsDepositionListVisible = isDepositionListVisible;

            if (IsHighlighterListVisible.TryGetValue(out var isHighlighterListVisible))
                ts.IsHighlighterListVisible = isHighlighterListVisible;

            if (IsShowHideColumnMenuVisible.TryGetValue(out var isShowHideColumnMenuVisible))
                ts.IsShowHideColumnMenuVisible = isShowHideColumnMenuVisible;

            if (IsGoToFieldVisible.TryGetValue(out var isGoToFieldVisible))
                ts.IsGoToFieldVisible = isGoToFieldVisible;

            if (IsSearchFieldVisible.TryGetValue(out var isSearchFieldVisible))
                ts.IsSearchFieldVisible = isSearchFieldVisible;
        }
    }

    /// <summary>
    /// Indicates whether the toolbar is visible.
    /// </summary>
    public ValueDto<bool> IsVisible { get; set; }

    /// <summary>
    /// Gets or sets the position of this toolbar within its parent.
    /// </summary>
    public ValueDto<Side> Position { get; set; }

    /// <summary>
    /// Gets or sets whether this toolbar is floating.
    /// </summary>
    public ValueDto<bool> IsFloating { get; set; }

    /// <summary>
    /// Gets or sets a pixel-scaling for all the UI elements on the toolbar.
    /// </summary>
    public ValueDto<float> UIScale { get; set; }

    #region IPresentationToolbarSettings

    /// <summary>
    /// Gets or sets whether the button to put the presentation on the air is visible.
    /// </summary>
    public ValueDto<bool> IsOnAirButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to show the presentation window is visible.
    /// </summary>
    public ValueDto<bool> IsPresentationButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to lock the aspect ratio is visible.
    /// </summary>
    public ValueDto<bool> IsAspectButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to toggle the visibility of designations is visible.
    /// </summary>
    public ValueDto<bool> IsToggleVisiblityButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to blank the active pane is visible.
    /// </summary>
    public ValueDto<bool> IsBlankScreenButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to blank the video pane is visible.
    /// </summary>
    public ValueDto<bool> IsBlankVideoButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to add the instance to a notebook is visible.
    /// </summary>
    public ValueDto<bool> IsAddToTargetNotebookButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to save annotations on a page is visible.
    /// </summary>
    public ValueDto<bool> IsSaveAnnotationButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to update annotations on a page is visible.
    /// </summary>
    public ValueDto<bool> IsUpdateAnnotationButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to zoom in the document is visible.
    /// </summary>
    public ValueDto<bool> IsZoomPageButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to fit the width of a document into the available area is visible.
    /// </summary>
    public ValueDto<bool> IsFullWidthButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to fit the height of a document into the available area is visible.
    /// </summary>
    public ValueDto<bool> IsFullHeightButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to split the visual output between document and video is visible.
    /// </summary>
    public ValueDto<bool> IsSplitScreenButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create callout designations is visible.
    /// </summary>
    public ValueDto<bool> IsCalloutButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create highlight designations is visible.
    /// </summary>
    public ValueDto<bool> IsHighlightButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create line designations is visible.
    /// </summary>
    public ValueDto<bool> IsLineButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create rectangle designations is visible.
    /// </summary>
    public ValueDto<bool> IsRectangleButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create ellipse designations is visible.
    /// </summary>
    public ValueDto<bool> IsEllipseButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create polygon designations is visible.
    /// </summary>
    public ValueDto<bool> IsPolygonButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create text designations is visible.
    /// </summary>
    public ValueDto<bool> IsTextButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to create select designations is visible.
    /// </summary>
    public ValueDto<bool> IsSelectButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to erase designations is visible.
    /// </summary>
    public ValueDto<bool> IsEraseButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to place a stamp designations is visible.
    /// </summary>
    public ValueDto<bool> IsStampButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to place a blur designations is visible.
    /// </summary>
    public ValueDto<bool> IsBlurButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to rotate the page left is visible.
    /// </summary>
    public ValueDto<bool> IsRotatePageLeftButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to rotate the page right is visible.
    /// </summary>
    public ValueDto<bool> IsRotatePageRightButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to lock publishing is visible.
    /// </summary>
    public ValueDto<bool> IsPublishLockButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to zoom in the video is visible.
    /// </summary>
    public ValueDto<bool> IsZoomVideoButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to play a clip is visible.
    /// </summary>
    public ValueDto<bool> IsPlayClipButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to rotate the clip left is visible.
    /// </summary>
    public ValueDto<bool> IsRotateVideoLeftButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to rotate the clip right is visible.
    /// </summary>
    public ValueDto<bool> IsRotateVideoRightButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek to the beginning is visible.
    /// </summary>
    public ValueDto<bool> IsSeekToBeginButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek in reverse at high speed is visible.
    /// </summary>
    public ValueDto<bool> IsFastReverseButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek in reverse at slow speed is visible.
    /// </summary>
    public ValueDto<bool> IsSlowReverseButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek frame-by-frame backward is visible.
    /// </summary>
    public ValueDto<bool> IsFrameStepBackwardButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to play a video is visible.
    /// </summary>
    public ValueDto<bool> IsPlayButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek frame-by-frame forward is visible.
    /// </summary>
    public ValueDto<bool> IsFrameStepForwardButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek forward at slow speed is visible.
    /// </summary>
    public ValueDto<bool> IsSlowForwardButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek in forward at high speed is visible.
    /// </summary>
    public ValueDto<bool> IsFastForwardButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to seek to the end is visible.
    /// </summary>
    public ValueDto<bool> IsSeekToEndButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether notebook menu control is visible.
    /// </summary>
    public ValueDto<bool> IsNotebookMenuVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to fill transcript is visible.
    /// </summary>
    public ValueDto<bool> IsPublishButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to preview the transcript selection is visible.
    /// </summary>
    public ValueDto<bool> IsPreviewSelectionButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to add the transcript selection to a notebook is visible.
    /// </summary>
    public ValueDto<bool> IsAddSelectionButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to add the full transcript to a notebook is visible.
    /// </summary>
    public ValueDto<bool> IsAddFullTranscriptAsNewListButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the button to pin the transcript is visible.
    /// </summary>
    public ValueDto<bool> IsPinTranscriptButtonVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the menu to choose the transcript font size is visible.
    /// </summary>
    public ValueDto<bool> IsTextSizeMenuVisible { get; set; }

    /// <summary>
    /// Gets or sets whether deposition list is visible.
    /// </summary>
    public ValueDto<bool> IsDepositionListVisible { get; set; }

    /// <summary>
    /// Gets or sets whether highlighter list is visible.
    /// </summary>
    public ValueDto<bool> IsHighlighterListVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the menu to choose a column to show or hide is visible.
    /// </summary>
    public ValueDto<bool> IsShowHideColumnMenuVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the text box to go to a column is visible.
    /// </summary>
    public ValueDto<bool> IsGoToFieldVisible { get; set; }

    /// <summary>
    /// Gets or sets whether the text box to search the transcript is visible.
    /// </summary>
    public ValueDto<bool> IsSearchFieldVisible { get; set; }

    /// <summary>
    /// Indicates whether the magnifier tool within the toolbar is visible.
    /// </summary>
    public ValueDto<bool> IsMagnifierVisible { get; set; }

    /// <summary>
    /// Indicates whether the laser pointer tool within the toolbar is visible.
    /// </summary>
    public ValueDto<bool> IsLaserPointerVisible { get; set; }

    #endregion
}
