/*
 * Holds the settings for the presentation status bar: visibility, corner position, playback-time
 * mode, several display toggles and a TextStyle. The constructor calls SetDefaults. CopyTo and
 * IsEquivalent work only on the members declared here and do not call a base version.
 * ShowPlaybackTime drives two read-only flags, one for elapsed time and one for remaining time,
 * and the setter raises notices for them when the mode changes.
 */
namespace OblaRo.Settings;


using Drawing;

public class PresentationStatusBarSettings : SettingsBase<PresentationStatusBarSettings>
{
private bool _hideIdWhenPlaybackTimeShown;
private bool _showMillisecondsInPlaybackTime;

private StatusBarPosition _position;

private StatusBarPlaybackTimeMode _showPlaybackTime;

private bool _isVisible;

private bool _showAudiovisualName;

private bool _showDesignationSceneId;

public TextStyle TextStyle { get; } = new();

public PresentationStatusBarSettings()
{
    SetDefaults();
}

/// <summary>
/// The TextStyle is always copied with deepCopy set to true, whatever the caller passed in.
/// </summary>
public override void CopyTo(PresentationStatusBarSettings destination, bool deepCopy = false)
{
    destination.IsVisible = IsVisible;
    destination.Position = Position;
    destination.ShowPlaybackTime = ShowPlaybackTime;
    destination.ShowMillisecondsInPlaybackTime = ShowMillisecondsInPlaybackTime;
    destination.HideIdWhenPlaybackTimeShown = HideIdWhenPlaybackTimeShown;
    destination.ShowAudiovisualName = ShowAudiovisualName;
    destination.ShowDesignationSceneId = ShowDesignationSceneId;
    TextStyle.CopyTo(destination.TextStyle, true);
}

/// <summary>
/// The type test comes first, because no base comparison runs here.
/// </summary>
public override bool IsEquivalent(object other, Tolerance tolerance)
{
    if (other is not PresentationStatusBarSettings settings)
    {
        return false;
    }
    
    if (settings.IsVisible != IsVisible)
    {
        return false;
    }

    if (settings.ShowPlaybackTime != ShowPlaybackTime)
    {
        return false;
    }
    
    if (settings.Position != Position)
    {
        return false;
    }

    // TextStyle is the only comparison that uses the tolerance; every other member must match
    // exactly.
    if (!settings.TextStyle.IsEquivalent(TextStyle, tolerance))
    {
        return false;
    }

    if (settings.HideIdWhenPlaybackTimeShown != HideIdWhenPlaybackTimeShown)
    {
        return false;
    }

    if (settings.ShowMillisecondsInPlaybackTime != ShowMillisecondsInPlaybackTime)
    {
        return false;
    }

    if (settings.ShowAudiovisualName != ShowAudiovisualName)
    {
        return false;
    }

    if (settings.ShowDesignationSceneId != ShowDesignationSceneId)
    {
        return false;
    }
    
    return true;
}

/// <summary>
/// The defaults produce a hidden bar at the top left with no playback time, using 18-point white
/// text at 0.75 opacity.
/// </summary>
public sealed override void SetDefaults()
{
    IsVisible = false;
    ShowPlaybackTime = StatusBarPlaybackTimeMode.None;
    TextStyle.Format.FontSize = 18.0f;
    TextStyle.Format.Weight = TextWeight.Normal;
    TextStyle.Fill = new SolidColorBrush("#ffffff");
    TextStyle.Opacity = 0.75f;
    Position = StatusBarPosition.TopLeft;
    HideIdWhenPlaybackTimeShown = false;
    ShowMillisecondsInPlaybackTime = false;
    ShowAudiovisualName = false;
    ShowDesignationSceneId = false;
}

public override PresentationStatusBarSettings CloneEmpty() => new();

public bool IsVisible
{
    get => _isVisible;
    set => Notifier.SetProperty(ref _isVisible, value);
}

public StatusBarPlaybackTimeMode ShowPlaybackTime
{
    get => _showPlaybackTime;
    set
    {
        // An unchanged mode returns here, so the two derived flags send no notices.
        if (!Notifier.SetProperty(ref _showPlaybackTime, value))
        {
            return;
        }

        OnPropertyChanged(nameof(ShowPlaybackElapsedTime));
        OnPropertyChanged(nameof(ShowPlaybackRemainingTime));
        OnPropertyChanged(nameof(ShowPlaybackTime));
    }
}

/// <summary>
/// These flags have no setters. For example, the Elapsed mode makes ShowPlaybackElapsedTime true
/// and ShowPlaybackRemainingTime false, while None makes both false.
/// </summary>
public bool ShowPlaybackElapsedTime => ShowPlaybackTime == StatusBarPlaybackTimeMode.Elapsed;

public bool ShowPlaybackRemainingTime => ShowPlaybackTime == StatusBarPlaybackTimeMode.Remaining;

public StatusBarPosition Position
{
    get => _position;
    set => Notifier.SetProperty(ref _position, value);
}

public bool HideIdWhenPlaybackTimeShown
{
    get => _hideIdWhenPlaybackTimeShown;
    set => Notifier.SetProperty(ref _hideIdWhenPlaybackTimeShown, value);
}

public bool ShowMillisecondsInPlaybackTime
{
    get => _showMillisecondsInPlaybackTime;
    set => Notifier.SetProperty(ref _showMillisecondsInPlaybackTime, value);
}

public bool ShowAudiovisualName
{
    get => _showAudiovisualName;
    set => Notifier.SetProperty(ref _showAudiovisualName, value);
}

public bool ShowDesignationSceneId
{
    get => _showDesignationSceneId;
    set => Notifier.SetProperty(ref _showDesignationSceneId, value);
}
}
