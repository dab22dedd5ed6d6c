/*
 * Show-or-hide switches for the buttons of a presentation toolbar, one boolean per button. Unlike
 * the aligner settings, every member has a setter, so callers can change each button's visibility
 * through this interface. No member ties one button's flag to another's.
 */
namespace OblaRo.Settings;

/// <summary>
/// Inherits IToolbarSettings, so any instance can also be passed wherever the general toolbar
/// settings are expected.
/// </summary>
public interface IPresentationToolbarSettings : IToolbarSettings
{
    bool IsOnAirButtonVisible { get; set; }
    bool IsPresentationButtonVisible { get; set; }
    bool IsAspectButtonVisible { get; set; }
    bool IsToggleVisiblityButtonVisible { get; set; }
    bool IsPublishLockButtonVisible { get; set; }
    bool IsBlankActivePaneButtonVisible { get; set; }
    bool IsAddToTargetNotebookButtonVisible { get; set; }
    bool IsToggleVideoButtonVisible { get; set; }
    bool IsSaveAnnotationButtonVisible { get; set; }
    bool IsUpdateAnnotationButtonVisible { get; set; }
    bool IsZoomButtonVisible { get; set; }
    bool IsFullWidthButtonVisible { get; set; }
    bool IsFullHeightButtonVisible { get; set; }
    bool IsSplitScreenButtonVisible { get; set; }
    bool IsCalloutButtonVisible { get; set; }
    bool IsHighlightButtonVisible { get; set; }
    bool IsLineButtonVisible { get; set; }
    bool IsRectangleButtonVisible { get; set; }
    bool IsEllipseButtonVisible { get; set; }
    bool IsPolygonButtonVisible { get; set; }
    bool IsTextButtonVisible { get; set; }
    bool IsStampButtonVisible { get; set; }
    bool IsBlurButtonVisible { get; set; }
    bool IsSelectButtonVisible { get; set; }
    bool IsEraseButtonVisible { get; set; }
    bool IsRotateMediaLeftButtonVisible { get; set; }
    bool IsRotateMediaRightButtonVisible { get; set; }
    bool IsMagnifierButtonVisible { get; set; }
    bool IsLaserPointerButtonVisible { get; set; }
    bool IsSpotlightButtonVisible { get; set; }
    bool IsModelOptionsButtonVisible { get; set; }
}
