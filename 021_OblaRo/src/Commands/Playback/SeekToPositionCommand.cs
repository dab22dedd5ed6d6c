/*
 * Asks the user for a time through a key-hook text capture and seeks the presented media to it.
 * ExecuteOverride starts the capture and then waits on a TaskCompletionSource that only
 * SeekToPosition settles, so the command finishes once the typed query has been handled, dismissed
 * or has failed. SeekToPosition reads the query as plain seconds or as colon-separated MM:SS or
 * HH:MM:SS. It then seeks through ObsidianPlayback when Globals.HasFeature_Obsidian is set, or
 * otherwise through the first AudiovisualDrawing found, and reports the outcome as a notification.
 */
using System.Threading.Tasks;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Playback;


[ServiceRegistration(CreationPolicy.Singleton, typeof(ISeekToPositionCommand))]
public class SeekToPositionCommand : PresentationCommandBase, ISeekToPositionCommand
{
    private readonly IKeyHookService _keyHookService;

    public SeekToPositionCommand(
        IKeyHookService keyHookService,
        ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Jump To Time";
        Category = CommandCategory.Playback;
        IsSynchronous = true;
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;

        _keyHookService = keyHookService;
    }

    protected override bool CanExecuteOverride(ICaseContext caseContext)
    {
        // Disabled while a capture is already running, so a second prompt cannot be opened over
        // the first.
        return !_keyHookService.IsCapturing;
    }
    
    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        if (!TryGetPresentationViewModel(out var vm))
            return CommandResult.Cancelled;

        var tcs = new TaskCompletionSource();
        var options = new KeyHookCaptureOptions
        {
            Caption = "Jump to Video Time",
            Placeholder = "Seconds or HH:MM:SS",
            HideFeedbackInPresentation = vm is not IPresentationDisplayViewModel
        };
        // The callback's task is not awaited here; HandleFaulted is attached to it, and
        // SeekToPosition itself routes its errors into tcs.
        _keyHookService.BeginCapture(query => SeekToPosition(query, vm, tcs, caseContext, status).HandleFaulted(), options);
        // Awaiting a cancelled or faulted tcs throws here, so Completed is returned only after a
        // query has been processed.
        await tcs.Task;
        return CommandResult.Completed;
    }

    private async Task SeekToPosition(string query, IPresentationViewModel viewModel, TaskCompletionSource tcs, ICaseContext caseContext, IExecutionStatus status)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                // An empty or whitespace-only query counts as a dismissal and cancels the waiting
                // command.
                tcs.TrySetCanceled();
                return;
            }

            // The handle from OpenRead is held for the whole parse and seek, and released on
            // leaving the block.
            using (await caseContext.Repository.OpenRead())
            {
                var time = new TimeSpan(0);
                var seekHzWasParseable = false;
                // A bare number is read as seconds: "90" gives 90 s. float.TryParse uses the
                // current culture, so the accepted decimal separator depends on it.
                if (float.TryParse(query, out var seekHz))
                {
                    time = TimeSpan.FromSeconds(seekHz);
                    seekHzWasParseable = true;
                }

                var splitted = query.Split(':');
                int tokenMax = splitted.Length;
                // Two or three parts are read from the right: "1:30" gives 30 s + 1 min = 90 s,
                // and "1:02:03" gives 3 s + 2 min + 1 h = 3723 s. Four or more parts also fail the
                // plain parse, which ends in the "Cannot determine" notice.
                if (splitted.Length > 1 && splitted.Length <= 3)
                {
                    var seekSecondsStrParseable = float.TryParse(splitted[tokenMax - 1], out var seekSeconds);
                    var seekMinutesStrParseable = float.TryParse(splitted[tokenMax - 2], out var seekMinutes);
                    // Only the seconds part decides success. An unparseable minutes or hours part
                    // is left out, so "x:30" yields 30 s.
                    if (seekSecondsStrParseable)
                    {
                        time = TimeSpan.FromSeconds(seekSeconds);
                        if (seekMinutesStrParseable)
                        {
                            time += TimeSpan.FromMinutes(seekMinutes);
                        }

                        if (tokenMax - 3 == 0 && float.TryParse(splitted[0], out var seekHoursF))
                        {
                            time += TimeSpan.FromHours(seekHoursF);
                        }

                        seekHzWasParseable = true;
                    }
                }

                if (seekHzWasParseable)
                {
                    if (Globals.HasFeature_Obsidian)
                    {
                        var mediaClock = ObsidianPlayback.GetMediaClock(viewModel);
                        if (mediaClock != null)
                        {
                            // The seek is issued first; the clock's range or duration is then used
                            // only to choose the notice wording. With an end of 60 s and query
                            // "90", the notice names 60 s and says the query is beyond the end.
                            ObsidianPlayback.Seek(viewModel, time);

                            var mediaEndTime = mediaClock.PlaybackRange?.End ?? mediaClock.Duration;
                            var mediaStartTime = mediaClock.PlaybackRange?.Begin;
                            if (mediaEndTime.HasValue && time > mediaEndTime.Value)
                            {
                                CommandContext.Messenger.Notify($"Seeked to {mediaEndTime.Value.ToDurationString(2, false)} ({query} is beyond end of media)");
                            }
                            else if (mediaStartTime.HasValue && time < mediaStartTime.Value)
                            {
                                CommandContext.Messenger.Notify($"Seeked to {mediaStartTime.Value.ToDurationString(2, false)} ({query} is before the start of this clip)");
                            }
                            else
                            {
                                CommandContext.Messenger.Notify("Seeked to " + query);
                            }
                        }
                        // Returns early so the non-Obsidian lookup below is skipped; tcs completes
                        // even when there is no media clock.
                        tcs.TrySetResult();
                        return;
                    }

                    // Takes the first AudiovisualDrawing under the active pane, falling back to
                    // the active canvas when that is a ScriptCanvas. If none is found, nothing is
                    // sought or announced, but tcs still completes.
                    var currentMedia = viewModel.Content.ActivePane
                        ?.FindFirstDescendant<AudiovisualDrawing>()
                        ?.Media;

                    currentMedia ??= (viewModel.Content.ActiveCanvas as ScriptCanvas)
                        ?.FindFirstDescendant<AudiovisualDrawing>()
                        ?.Media;

                    if (currentMedia != null)
                    {
                        await currentMedia.Seek(time, origin: TimelineSeekOrigin.Begin);
                        if (currentMedia.TotalRange.End < time)
                        {
                            var notificationStr = $"Seeked to {currentMedia.TotalRange.End.ToDurationString(2, false)} ({query} is beyond end of media)";
                            CommandContext.Messenger.Notify(notificationStr);
                        }
                        else
                        {
                            CommandContext.Messenger.Notify("Seeked to " + query);
                        }
                    }
                }
                else
                {
                    CommandContext.Messenger.Notify($"Cannot determine a timecode \"{query}\"");
                }

                tcs.TrySetResult();
            }
        }
        catch (OperationCanceledException)
        {
            tcs.TrySetCanceled();
        }
        catch (Exception e)
        {
            tcs.TrySetException(e);
        }
    }
}
