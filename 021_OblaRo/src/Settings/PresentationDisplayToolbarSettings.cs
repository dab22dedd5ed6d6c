/*
 * Holds the settings for the presentation display toolbar: visibility, floating state, position,
 * UI scale, and which menu items and transport buttons are shown. The constructor calls
 * SetDefaults, which hides the toolbar and its on-air, presentation, aspect and notebook items
 * while showing all nine transport buttons. CopyTo and IsEquivalent both let the base handle its
 * part first and then walk the same field list, so a freshly copied instance compares as
 * equivalent. The setters go through Notifier.SetProperty for change notification.
 */
namespace OblaRo.Settings;

using Spatial;

using Collections;

public class PresentationDisplayToolbarSettings : PresentationToolbarSettingsBase<PresentationDisplayToolbarSettings>
{
/// <summary>
/// Calling SetDefaults here gives a new instance its defaults. Because SetDefaults is sealed, this
/// constructor call cannot reach an override in a further subclass.
/// </summary>
public PresentationDisplayToolbarSettings()
{
    SetDefaults();
}

/// <summary>
/// The base reset runs before these assignments, so the values here take precedence.
/// </summary>
public sealed override void SetDefaults()
{
    base.SetDefaults();
    IsVisible = false;
    IsFloating = false;
    // Position is reset to the default value of its type rather than to a computed location.
    Position = default;
    UIScale = 1.0f;
    IsOnAirButtonVisible = false;
    IsPresentationButtonVisible = false;
    IsAspectButtonVisible = false;
    IsNotebookMenuVisible = false;
    // All transport controls start visible, from seek-to-begin through seek-to-end.
    IsSeekToBeginButtonVisible = true;
    IsFastReverseButtonVisible = true;
    IsSlowReverseButtonVisible = true;
    IsFrameStepBackwardButtonVisible = true;
    IsPlayButtonVisible = true;
    IsFrameStepForwardButtonVisible = true;
    IsSlowForwardButtonVisible = true;
    IsFastForwardButtonVisible = true;
    IsSeekToEndButtonVisible = true;
}

/// <summary>
/// After the base copy, every field is assigned directly to the destination. The deepCopy argument
/// only reaches the base, because every field copied here is a simple value.
/// </summary>
public override void CopyTo(PresentationDisplayToolbarSettings destination, bool deepCopy = false)
{
    base.CopyTo(destination, deepCopy);
    destination.IsVisible = IsVisible;
    destination.IsFloating = IsFloating;
    destination.Position = Position;
    destination.UIScale = UIScale;
    destination.IsOnAirButtonVisible = IsOnAirButtonVisible;
    destination.IsPresentationButtonVisible = IsPresentationButtonVisible;
    destination.IsAspectButtonVisible = IsAspectButtonVisible;
    destination.IsNotebookMenuVisible = IsNotebookMenuVisible;
    destination.IsSeekToBeginButtonVisible = IsSeekToBeginButtonVisible;
    destination.IsFastReverseButtonVisible = IsFastReverseButtonVisible;
    destination.IsSlowReverseButtonVisible = IsSlowReverseButtonVisible;
    destination.IsFrameStepBackwardButtonVisible = IsFrameStepBackwardButtonVisible;
    destination.IsPlayButtonVisible = IsPlayButtonVisible;
    destination.IsFrameStepForwardButtonVisible = IsFrameStepForwardButtonVisible;
    destination.IsSlowForwardButtonVisible = IsSlowForwardButtonVisible;
    destination.IsFastForwardButtonVisible = IsFastForwardButtonVisible;
    destination.IsSeekToEndButtonVisible = IsSeekToEndButtonVisible;
}

/// <summary>
/// Checks run in order: base equivalence, then the type test, then each field by exact equality.
/// The first mismatch returns false.
/// </summary>
public override bool IsEquivalent(object other, Tolerance tolerance)
{
    if (!base.IsEquivalent(other, tolerance))
    {
    return false;
    }

    // This type test comes after the base call, so the base receives the raw object and must
    // handle foreign types itself.
    if (other is not PresentationDisplayToolbarSettings settings)
    {
    return false;
    }

    if (settings.IsVisible != IsVisible)
    {
    return false;
    }

    if (settings.IsFloating != IsFloating)
    {
    return false;
    }

    if (settings.Position != Position)
    {
    return false;
    }

    // UIScale is compared with exact float inequality rather than through the tolerance. For
    // example, 1.0f and 1.0001f count as different.
    if (settings.UIScale != UIScale)
    {
    return false;
    }

    // Every button flag from here on is a plain bool, so a direct inequality check is enough.
    if (settings.IsOnAirButtonVisible != IsOnAirButtonVisible)
    {
    return false;
    }

    if (settings.IsPresentationButtonVisible != IsPresentationButtonVisible)
    {
    return false;
    }

    if (settings.IsAspectButtonVisible != IsAspectButtonVisible)
    {
    return false;
    }

    if (settings.IsNotebookMenuVisible != IsNotebookMenuVisible)
    {
    return false;
    }

    if (settings.IsSeekToBeginButtonVisible != IsSeekToBeginButtonVisible)
    {
    return false;
    }

    if (settings.IsFastReverseButtonVisible != IsFastReverseButtonVisible)
    {
    return false;
    }

    if (settings.IsSlowReverseButtonVisible != IsSlowReverseButtonVisible)
    {
    return false;
    }

    if (settings.IsFrameStepBackwardButtonVisible != IsFrameStepBackwardButtonVisible)
    {
    return false;
    }

    if (settings.IsPlayButtonVisible != IsPlayButtonVisible)
    {
    return false;
    }

    if (settings.IsFrameStepForwardButtonVisible != IsFrameStepForwardButtonVisible)
    {
    return false;
    }

    if (settings.IsSlowForwardButtonVisible != IsSlowForwardButtonVisible)
    {
    return false;
    }

    if (settings.IsFastForwardButtonVisible != IsFastForwardButtonVisible)
    {
    return false;
    }

    if (settings.IsSeekToEndButtonVisible != IsSeekToEndButtonVisible)
    {
    return false;
    }

    return true;
}

/// <summary>
/// The transport button properties below raise change notices only when a value actually changes.
/// </summary>
public bool IsSeekToBeginButtonVisible
{
    get => _isSeekToBeginButtonVisible;
    set => Notifier.SetProperty(ref _isSeekToBeginButtonVisible, value);
}

public bool IsFastReverseButtonVisible
{
    get => _isFastReverseButtonVisible;
    set => Notifier.SetProperty(ref _isFastReverseButtonVisible, value);
}

public bool IsSlowReverseButtonVisible
{
    get => _isSlowReverseButtonVisible;
    set => Notifier.SetProperty(ref _isSlowReverseButtonVisible, value);
}

public bool IsFrameStepBackwardButtonVisible
{
    get => _isFrameStepBackwardButtonVisible;
    set => Notifier.SetProperty(ref _isFrameStepBackwardButtonVisible, value);
}

public bool IsPlayButtonVisible
{
    get => _isPlayButtonVisible;
    set => Notifier.SetProperty(ref _isPlayButtonVisible, value);
}

public bool IsFrameStepForwardButtonVisible
{
    get => _isFrameStepForwardButtonVisible;
    set => Notifier.SetProperty(ref _isFrameStepForwardButtonVisible, value);
}

public bool IsSlowForwardButtonVisible
{
    get => _isSlowForwardButtonVisible;
    set => Notifier.SetProperty(ref _isSlowForwardButtonVisible, value);
}

public bool IsFastForwardButtonVisible
{
    get => _isFastForwardButtonVisible;
    set => Notifier.SetProperty(ref _isFastForwardButtonVisible, value);
}

public bool IsSeekToEndButtonVisible
{
    get => _isSeekToEndButtonVisible;
    set => Notifier.SetProperty(ref _isSeekToEndButtonVisible, value);
}

public bool IsNotebookMenuVisible
{
    get => _isNotebookMenuVisible;
    set => Notifier.SetProperty(ref _isNotebookMenuVisible, value);
}

/// <summary>
/// These fields start false, but the constructor's SetDefaults call turns the transport buttons on.
/// </summary>
private bool _isSeekToBeginButtonVisible;

private bool _isFastReverseButtonVisible;

private bool _isSlowReverseButtonVisible;

private bool _isFrameStepBackwardButtonVisible;

private bool _isPlayButtonVisible;

private bool _isFrameStepForwardButtonVisible;

private bool _isSlowForwardButtonVisible;

private bool _isFastForwardButtonVisible;

private bool _isSeekToEndButtonVisible;

private bool _isNotebookMenuVisible;
}
