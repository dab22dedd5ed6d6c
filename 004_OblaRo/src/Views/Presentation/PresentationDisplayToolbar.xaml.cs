/*
 * Code-behind for the presentation display toolbar. Holding the mouse down for 500 ms plays the
 * timeline from a reset cue range, and releasing it pauses playback if the long press started it.
 * Playback-rate menu items pass their rate to the view model.
 */
using OblaRo.Controls;
using OblaRo.Drawing.Animation;
using OblaRo.ViewModels.Presentation;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Views.Presentation;

public partial class PresentationDisplayToolbar : Grid
{
    /// <summary>
    /// Time of the press currently held; the delayed check compares against it to tell whether the
    /// same press is still down.
    /// </summary>
    private DateTime? mouseDownTime = null;
    /// <summary>
    /// Set once a long press starts playback; mouse up pauses only when it is set.
    /// </summary>
    private bool              _playingByLongPress;

    public PresentationDisplayToolbar()
    {
        InitializeComponent();
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
    {
        // Clearing this before anything else makes a pending long-press check fail, so a release
        // within 500 ms starts nothing.
        mouseDownTime = null;
        if (DataContext is IPresentationViewModel vm && _playingByLongPress)
        {
            vm.Content.Timeline.Pause();
        }

        base.OnPreviewMouseUp(e);
    }
    private async Task PlayWhileLongPressed(DateTime time)
    {
        var vm = this.DataContext;
        if (vm is IPresentationViewModel pv)
        {
            await Task.Delay(500);
            await Dispatcher.InvokeAsync(() =>
            {
                // Matches only if no release or new press happened during the delay; the check
                // runs on the UI thread, where mouseDownTime is written.
                if (mouseDownTime == time)
                {
                    _playingByLongPress = true;
                    pv.Content.Timeline.ResetCueRange();
                    pv.Content.Timeline.Play();
                }
            });
        }
    }
    private void PlaybackRateMenuItem_Click(Object sender, RoutedEventArgs e)
    {
        // The clicked item's data is the rate; any value that is not a Single is ignored.
        var rate = (e.OriginalSource as MenuItem)?.DataContext;
        if (rate is Single r)
        {
            if (DataContext is IPresentationViewModel vm)
            {
                vm.SelectPlaybackRate(r);
            }
        }
    }
}
