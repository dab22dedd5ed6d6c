/*
 * Runs a randomized stress session against the open case, as a dialog view model. It repeatedly
 * picks an enabled action at random (viewing pages, annotations or designations, or adding,
 * editing or deleting them) and carries it out through the repository, the presentation commands
 * and the viewer. Each completed action is logged to MonkeyDones. StartMonkey holds the case,
 * builds the action list from the option flags, then runs a timer loop and an action loop in
 * parallel while IsMonkeyWorking is true. StopMonkey is where the flag is cleared and the hold is
 * released, and the loops, CanClose and StartMonkey itself all end through it. The speed
 * properties convert the pause between actions to and from a slider factor and a text description.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

#endregion

namespace OblaRo.ViewModels.Diagnostics;

[ServiceRegistration(typeof(IMonkeyViewModel), CreationPolicy.PerDependency)]
public class MonkeyViewModel : DialogViewModelBase, IMonkeyViewModel
{
    /// <summary>
    /// Seeded once in the constructor and shared by every random pick, from the action choice down
    /// to highlight rectangles and transcript ranges.
    /// </summary>
    private readonly Random _random;

    /// <summary>
    /// Thresholds in descending order, read by OnSpeedChanged: the first key not above the current
    /// seconds names the speed.
    /// </summary>
    private readonly Dictionary<float, string> SpeedDescriptions = new Dictionary<float, string>
    {
        {  3.99f, "Too slow" },
        {  2.99f, "Nice 'n easy" },
        {  1.99f, "At a normal monkey pace" },
        {  0.99f, "Heckin fast" },
        {  0.00f, "oh no" }
    };

    private bool _stopAtFirstError;
    private string _speedDescription;
    private bool _viewAnnotations;
    private bool _editAnnotations;
    private bool _viewDesignations;
    private bool _editDesignations;
    private float _secondsBetweenOperations;
    private bool _stopAtTimerElapsed;
    private float _timerMinutes;
    private float _designationRuntimeLimitSeconds;
    private bool _isDesignationRuntimeLimited;
    private bool _isMonkeyWorking;
    private TimeSpan _timerElapsed;
    private TimeSpan? _timerRemaining;
    private DateTime _startTime;
    private DateTime? _stopTime;

    /// <summary>
    /// Rebuilt on each start from the View/Edit flags; GetRandomMonkeyDo picks uniformly from it,
    /// so each category's weight is its number of entries.
    /// </summary>
    protected IndexedList<MonkeyDo> MonkeyDos { get; } = new IndexedList<MonkeyDo>();
    /// <summary>
    /// Newest result first; GoBananas inserts at index 0 from its pool task.
    /// </summary>
    public ObservableList<string> MonkeyDones { get; } = [];
    /// <summary>
    /// Hold taken by StartMonkey, swapped out and disposed by StopMonkey.
    /// </summary>
    private ICaseContext HeldContext { get; set; }
    private ITranscriptToolkit TranscriptToolkit { get; }

    #region Constructor

    public MonkeyViewModel(ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        IsAlwaysOnTop = false;
        DisplayName = "Monkey in the Hot Seat";
        // Setting this runs OnSpeedChanged: 2 seconds matches the 1.99 key, and SpeedFactor
        // becomes 2 - 2 = 0.
        SecondsBetweenOperations = 2f;
        StopAtFirstError = true;
        StopAtTimerElapsed = true;
        TimerMinutes = 30f;
        ViewAnnotations = true;
        EditAnnotations = true;
        EditDesignations = true;
        DesignationRuntimeLimitSeconds = 5f;
        IsDesignationRuntimeLimited = true;
        ViewAnnotations = true;

        TranscriptToolkit = transcriptToolkit;
        // Seed is the current millisecond, 0 to 999.
        _random = new Random(DateTime.Now.Millisecond);

        this.SetViewSynchronizationEnabled(MonkeyDones, true);
    }

    #endregion

    #region ViewModel methods

    /// <summary>
    /// Can be called while a run is active; the second caller sees IsMonkeyWorking under the lock,
    /// releases its own hold and returns at once.
    /// </summary>
    public async Task StartMonkey()
    {
        // this operation cancels by returning, and returning 
        // the held context automatically disposes it
        if (!ViewModelContext.Case.TryHold(out var held))
        {
            return;
        }

        // The check and the set of IsMonkeyWorking happen together under SyncLock, so only one
        // caller can claim the run and store its hold.
        using (TimedLocker.Lock(SyncLock))
        {
            if (IsMonkeyWorking)
            {
                held?.Dispose();

                return;
            }
            IsMonkeyWorking = true;
            HeldContext = held;
        }

        TimerElapsed = TimeSpan.Zero;
        // With the timer off, remaining time and StopTime stay null, and RunTimer then never stops
        // the run by itself.
        TimerRemaining = StopAtTimerElapsed ? TimeSpan.FromMinutes(TimerMinutes) : null;

        StartTime = DateTime.Now;
        // StopTime is fixed here; RunTimer only compares against it and does not recompute it.
        StopTime = StopAtTimerElapsed ? StartTime + TimerRemaining!.Value : null;

        MonkeyDones.Clear();

        MonkeyDos.Clear();
        // ViewAnnotations enables both page viewing and annotation viewing.
        if (ViewAnnotations)
        {
            MonkeyDos.Add(MonkeyDo.ViewPages);
            MonkeyDos.Add(MonkeyDo.ViewAnnotations);
        }

        if (EditAnnotations)
        {
            MonkeyDos.Add(MonkeyDo.AddAnnotations);
            MonkeyDos.Add(MonkeyDo.EditAnnotations);
            MonkeyDos.Add(MonkeyDo.DeleteAnnotations);
        }

        if (ViewDesignations)
        {
            MonkeyDos.Add(MonkeyDo.ViewDesignations);
        }

        if (EditDesignations)
        {
            MonkeyDos.Add(MonkeyDo.AddDesignations);
            MonkeyDos.Add(MonkeyDo.EditDesignations);
            MonkeyDos.Add(MonkeyDo.DeleteDesignations);
        }

        // fire off some awaiters, which can run in parallel
        await Task.WhenAll(Task.Run(RunTimer), Task.Run(GoBananas));

        // no awaits past here to prevent multiple calls
        await StopMonkey();
    }

    /// <summary>
    /// Can be called any number of times: only the call that finds IsMonkeyWorking true takes the
    /// hold, so it is disposed once.
    /// </summary>
    public Task StopMonkey() => TaskHelper.InvokeAndReturnAsTask(
        () =>
        {
            ICaseContext held;

            using (TimedLocker.Lock(SyncLock))
            {
                if (!IsMonkeyWorking)
                {
                    return;
                }

                held = HeldContext;
                HeldContext = null;

                IsMonkeyWorking = false;
            }

            // Holds whenever IsMonkeyWorking was true, since StartMonkey stores the hold in the
            // same locked step that sets the flag.
            Guard.IsNotNull(held);

            // Disposed after the lock is left, so the dispose does not run while SyncLock is held.
            held.Dispose();
        }
    );

    /// <summary>
    /// An idle monkey closes at once; a running one asks first and only a Yes answer stops the run
    /// and lets the dialog close.
    /// </summary>
    protected override async Task<bool> CanClose(object parameter)
    {
        if (!IsMonkeyWorking)
        {
            return true;
        }

        const string msg = "Are you sure you want to stop Monkey and close?";

        var vm = NavigationService.CreateMessageDialog();

        vm.Configure(msg, "Close Monkey", "Stop Monkey and Close", "Cancel");
        vm.Icon = MessageBoxIcon.Question;

        var result = await vm.ShowDialog();

        if (result != DialogResult.Yes)
        {
            return false;
        }

        await StopMonkey();

        return true;
    }

    /// <summary>
    /// Polls every 50 ms, updating elapsed and remaining time for the view until the run ends or
    /// StopTime passes.
    /// </summary>
    private async Task RunTimer()
    {
        while (IsMonkeyWorking)
        {
            var now = DateTime.Now;

            var elapsed = now - StartTime;
            TimerElapsed = elapsed;

            if (StopAtTimerElapsed)
            {
                TimerRemaining = StopTime!.Value - now;
            }

            // With StopTime null this lifted comparison is false, so the loop continues until some
            // other path clears IsMonkeyWorking.
            if (now >= StopTime)
            {
                await StopMonkey();
                break;
            }

            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Takes a second hold of its own and disposes it when the loop ends, independent of the hold
    /// that StartMonkey stores.
    /// </summary>
    private async Task GoBananas()
    {
        var sw = new Stopwatch();

        // this operation cancels by returning, and returning 
        // the held context automatically disposes it
        if (!ViewModelContext.Case.TryHold(out var held))
        {
            return;
        }

        using var caseContext = held;

        while (IsMonkeyWorking)
        {
            try
            {
                // Each cycle is a 100 ms pause, the timed action, then the configured pause: at 2
                // seconds between operations, one action runs about every 2.1 seconds plus its own
                // duration.
                await Task.Delay(100);

                sw.Restart();
                var doResult = await MonkeyDoRandom(caseContext);

                // Null means the action found nothing to act on, so no line is logged.
                if (doResult is not null)
                {
                    MonkeyDones.Insert(0, $"{doResult} (+{sw.ElapsedMilliseconds:N0} ms)");
                }
            }
            catch (Exception ex)
            {
                // When StopAtFirstError is off, the error is logged and the loop goes on to the
                // next action.
                if (StopAtFirstError)
                {
                    await StopMonkey();
                }

                Log.Handle(ex);
            }

            // Seconds are converted to whole milliseconds, for example 0.75 becomes 750.
            await Task.Delay((int) (SecondsBetweenOperations * 1000f));
        }
    }

    /// <summary>
    /// Example: 2.5 seconds skips 3.99 and 2.99 and stops at 1.99; 4.0 matches 3.99; 0 matches
    /// 0.00. A value below zero matches no key and leaves the description empty.
    /// </summary>
    private void OnSpeedChanged()
    {
        var speed = SecondsBetweenOperations;

        SpeedDescription = string.Empty;

        foreach (var pair in SpeedDescriptions)
        {
            if (pair.Key <= speed)
            {
                SpeedDescription = pair.Value;

                break;
            }
        }
    }

    /// <summary>
    /// Picks one enabled category and starts its action. A pick with no arm here, such as
    /// EditAnnotations, yields null, so that cycle logs nothing.
    /// </summary>
    private Task<string> MonkeyDoRandom(ICaseContext caseContext) =>
        GetRandomMonkeyDo() switch
        {
            MonkeyDo.ViewPages          => MonkeyDoViewPage(caseContext),
            MonkeyDo.ViewAnnotations    => MonkeyDoViewAnnotation(caseContext),
            MonkeyDo.ViewDesignations   => MonkeyDoViewDesignations(caseContext),
            MonkeyDo.AddAnnotations     => MonkeyDoAddAnnotation(caseContext),
            MonkeyDo.AddDesignations    => MonkeyDoAddDesignation(caseContext),
            MonkeyDo.EditDesignations   => MonkeyDoEditDesignations(caseContext),
            MonkeyDo.DeleteAnnotations  => MonkeyDoDeleteAnnotation(caseContext),
            MonkeyDo.DeleteDesignations => MonkeyDoDeleteDesignation(caseContext),
            _                           => Task.FromResult<string>(null)
        };

    /// <summary>
    /// Reads a random page with the repository, shows it in the viewer and selects it in the media
    /// bar.
    /// </summary>
    private async Task<string> MonkeyDoViewPage(ICaseContext caseContext)
    {
        var page = await caseContext.Repository.Read(GetRandomPage);

        if (page is null)
        {
            return null;
        }

        await NavigationService.Presentation.Viewer.Content.ShowMedia(page);

        SetMediaBarSelection(page);

        return $"View page: {page.GetLabel()}";
    }

    private async Task<string> MonkeyDoViewAnnotation(ICaseContext caseContext)
    {
        var annotation = await caseContext.Repository.Read(GetRandomTreatment);

        if (annotation is null)
        {
            return null;
        }

        await NavigationService.Presentation.Viewer.Content.ShowMedia(annotation);

        SetMediaBarSelection(annotation);

        return $"View annotation: {annotation.GetLabel()}";
    }

    /// <summary>
    /// Deletes the annotation and its files with no prompt or notification, so the loop runs
    /// unattended.
    /// </summary>
    private async Task<string> MonkeyDoDeleteAnnotation(ICaseContext caseContext)
    {
        var annotation = await caseContext.Repository.Read(GetRandomTreatment);

        if (annotation is null)
        {
            return null;
        }

        var par = new DeleteRecordsCommandParameter
        {
            DeleteFiles = true,
            SuppressConfirmationPrompt = true,
            SuppressNotifications = true,
            Records = annotation.AsReadOnlyArrayOf()
        };

        await Commands.DeleteRecords.Execute(par);

        return $"Delete annotation: {annotation.GetLabel()}";
    }

    /// <summary>
    /// Shows a random page, then draws a highlight of random size and colour on its first media
    /// drawing. It saves that as a new annotation, reloads the page's children and shows the last
    /// child.
    /// </summary>
    private async Task<string> MonkeyDoAddAnnotation(ICaseContext caseContext)
    {
        var page = await caseContext.Repository.Read(GetRandomPage);

        if (page is null)
        {
            return null;
        }

        await NavigationService.Presentation.Viewer.Content.ShowMedia(page);
        // Short pause after ShowMedia before reading DescendantMediaDrawings; null is returned if
        // no drawing is found.
        await Task.Delay(100);

        var drawing = NavigationService.Presentation.Viewer.Content.DescendantMediaDrawings.FirstOrDefault();

        if (drawing is null)
        {
            return null;
        }

        var bounds = drawing.Bounds;

        // Two random points in the drawing bounds are sorted into a rectangle: with x1 at 0.8 of
        // the width and x2 at 0.3, left is 0.3 of the width and the width is 0.5 of it.
        var x1 = bounds.Left + (float) _random.NextDouble() * bounds.Width;
        var x2 = bounds.Left + (float) _random.NextDouble() * bounds.Width;
        var y1 = bounds.Top + (float) _random.NextDouble() * bounds.Height;
        var y2 = bounds.Top + (float) _random.NextDouble() * bounds.Height;

        var left = Math.Min(x1, x2);
        var right = Math.Max(x1, x2);
        var top = Math.Min(y1, y2);
        var bottom = Math.Max(y1, y2);

        bounds = new Extent(left, top, right - left, bottom - top);

        var highlight = new HighlightAnnotation(bounds);

        // The highlight starts from the configured highlight tool settings; only its fill is
        // replaced with a random colour.
        AppSettings.Presentation.ToolSettings.HighlightSettings.CopyTo(highlight);
        highlight.Style.Fill = new SolidColorBrush(Drawing.Color.Random());

        drawing.Children.Add(highlight);

        // Child count from before the save; the check after the save compares against it.
        var pageChildCount = page.ChildCount;
        await Commands.Presentation.SaveTreatment.Execute(NavigationService.Presentation.Viewer);

        // save can fail if ctrl-z is pressed while this action is going, so assume it worked

        if (pageChildCount == page.ChildCount)
        {
            page.ChildCount ++;
        }

        await caseContext.Repository.Read(r => r.LoadChildren(page.AsReadOnlyArrayOf()));

        // The last child after the reload is taken as the annotation just saved.
        var treatment = page.Children.LastOrDefault();
        if (treatment is null)
        {
            return null;
        }

        // wait a hot sec for the transcode to stop being in use. this hack cause the transcodehelper
        // requires a delay so it can figure out what the heck its doing

        var treatmentPath = treatment.GetAbsoluteFilePath();

        // Waits up to 1.5 seconds in total for the file to appear: 500 ms, then 1000 ms more if
        // needed, otherwise the action returns null.
        await Task.Delay(500);

        if (!OblaRoContext.FileManager.IsFile(treatmentPath))
        {
            await Task.Delay(1000);
        }

        if (!OblaRoContext.FileManager.IsFile(treatmentPath))
        {
            return null;
        }

        await NavigationService.Presentation.Viewer.Content.ShowMedia(treatment);

        SetMediaBarSelection(treatment);

        return $"Add annotation: {treatment.GetLabel()}";
    }

    /// <summary>
    /// Presents a random designation scene for DesignationRuntimeLimitSeconds. It then stops
    /// presenting, both through the command and through the navigation service, with a 100 ms pause
    /// after each.
    /// </summary>
    private async Task<string> MonkeyDoViewDesignations(ICaseContext caseContext)
    {
        var scene = await caseContext.Repository.Read(GetRandomDesignationScene);

        if (scene is null)
        {
            return null;
        }

        var parameter = new PublishCommandParameter
        {
            Records = scene.AsReadOnlyArrayOf()
        };

        await Commands.Presentation.Publish.Execute(parameter);

        var runtime = TimeSpan.FromSeconds(DesignationRuntimeLimitSeconds);

        await Task.Delay(runtime);

        await Commands.Presentation.StopPresenting.Execute();
        await Task.Delay(100);

        await NavigationService.Presentation.StopPresenting();
        await Task.Delay(100);

        return $"View designation: {scene.GetLabel()}";
    }

    private async Task<string> MonkeyDoDeleteDesignation(ICaseContext caseContext)
    {
        var scene = await caseContext.Repository.Read(GetRandomDesignationScene);
        var script = scene?.Parent;

        // A scene is only deleted when its script has at least two children, so the script never
        // loses its last scene this way.
        if (scene is null || script is null || script.ChildCount <= 1)
        {
            return null;
        }

        var par = new DeleteRecordsCommandParameter
        {
            DeleteFiles = true,
            SuppressConfirmationPrompt = true,
            SuppressNotifications = true,
            Records = scene.AsReadOnlyArrayOf()
        };

        await Commands.DeleteRecords.Execute(par);

        return $"Delete designation: {scene.GetLabel()}";
    }

    /// <summary>
    /// In one read-write context, picks a script (possibly a new one) and a deposition, selects a
    /// random run of transcript lines and inserts designation scenes for them with a random
    /// highlighter. It then commits.
    /// </summary>
    private async Task<string> MonkeyDoAddDesignation(ICaseContext caseContext)
    {
        ISceneRecord scene;

        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            var script = await GetRandomL1<DesignationScript>(true, repo);
            var depo = await GetRandomL1<Deposition>(false, repo);

            if (script is null || depo is null)
            {
                return null;
            }

            // Only depositions with a synced transcript and readable lines are used; otherwise the
            // action returns null before writing anything.
            if (!depo.IsTranscriptSynced())
            {
                return null;
            }

            if (!depo.TryGetTranscriptLines(out var lines))
            {
                return null;
            }

            // Line count is 0 to 29, and five lines are skipped at each end. Example: 100 lines
            // and 20 designated gives range 70, so begin is 5 to 74 and at least five lines remain
            // after the run.
            var designationLineCount = _random.Next(30);
            var ignoreTranscriptFirstLastLineCount = 5;
            var range = lines.Count - ignoreTranscriptFirstLastLineCount * 2 - designationLineCount;

            if (range <= 0)
            {
                return null;
            }

            var begin = ignoreTranscriptFirstLastLineCount + _random.Next(range);
            var designationLines = lines.Skip(begin).Take(designationLineCount).ToReadOnly();

            // A phantom script is saved before scenes are inserted beneath it.
            if (script.IsPhantom)
            {
                await repo.Save(script);
            }

            var highlighters = TranscriptToolkit.Highlighters;
            var highlighterIndex = _random.Next(highlighters.Count);
            var highlighter = highlighters[highlighterIndex];

            // Inserting at the current child count adds the new scenes after the existing ones.
            var childIndex = script.ChildCount;
            var scenes = await TranscriptToolkit.InsertDesignationScenes(childIndex, script, depo, highlighter, designationLines, repo);
            scene = scenes.FirstOrDefault();

            await repo.CommitChanges();
        }

        if (scene is null)
        {
            return null;
        }

        SetMediaBarSelection(scene);

        return $"Add designation: {scene.GetLabel()}";
    }

    /// <summary>
    /// Widens a random designation by 0.2 seconds at each end where there is room, renames it and
    /// resets its line time, then saves and commits.
    /// </summary>
    private async Task<string> MonkeyDoEditDesignations(ICaseContext caseContext)
    {
        DesignationScene scene;

        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            scene = await GetRandomDesignationScene(repo);

            if (scene is null)
            {
                return null;
            }

            var des = scene.Attachment as Designation;
            var seg = des?.Parent;
            var limit = des?.Limit;

            if (limit is null || seg is null)
            {
                return null;
            }

            var range = des.TimeRange;

            // Begin moves 0.2 s earlier only when it is past 2 s, so 2.5 s becomes 2.3 s and 1.5 s
            // stays unchanged.
            if (range.Begin > TimeSpan.FromSeconds(2))
            {
                limit.SetBeginTime(range.Begin.Subtract(TimeSpan.FromSeconds(.2)), !limit.IsStartTuned);
            }

            // Example: begin 10 s, duration 30 s, end 20 s; 20 is below 10 + 30 - 2 = 38, so end
            // becomes 20.2 s.
            if (range.End < range.Begin + des.Duration.Subtract(TimeSpan.FromSeconds(2)))
            {
                limit.SetEndTime(range.End.Add(TimeSpan.FromSeconds(.2)), !limit.IsStopTuned);
            }

            des.SetDefaultName();
            des.SetMaxLineTime();

            // The designation and its limit are saved before the single commit.
            await repo.Save(des);
            await repo.Save(limit);

            await repo.CommitChanges();
        }

        SetMediaBarSelection(scene);

        return $"Edit designation: {scene.GetLabel()}";
    }

    /// <summary>
    /// Only the listed record kinds are sent to the media bar; any other record is ignored.
    /// </summary>
    private void SetMediaBarSelection(ICaseRecord record)
    {
        switch (record)
        {
            case Document or Page or Treatment
                     or DesignationScene or Designation
                     or Link:

                var msg = new ShowInMediaBarMessage(record, null, true);

                // Sent without awaiting; faults are handed to HandleFaulted, so the monkey loop
                // does not wait on the media bar.
                ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted();

                break;
        }
    }

    /// <summary>
    /// Picks a random existing L1 record of the requested media type. With createAtRandom, one
    /// extra slot is added, and choosing it creates and inserts a new record. Example: three
    /// scripts give Next(4), and index 3 creates one.
    /// </summary>
    private async Task<TL1> GetRandomL1<TL1>(bool createAtRandom, IRepositoryReadWriteContext repo) where TL1 : class, IL1Media
    {
        var t = MediaRecord.GetMediaType(typeof(TL1));

        if (t == MediaType.Unknown)
        {
            return null;
        }

        var filter = new MediaTypeInFilter(t);
        var l1s = await repo.Select<IL1Media>(new RecordRange(filter));

        // When no record exists, null is returned before the extra slot is considered, so a new
        // record is only ever created alongside existing ones.
        if (l1s.Count == 0)
        {
            return null;
        }

        var count = l1s.Count;

        if (createAtRandom)
        {
            count ++;
        }

        var index = _random.Next(count);

        if (index == l1s.Count)
        {
            var l1 = repo.CreateRecord<TL1>();

            // The new record takes the first free id for that prefix in this repository context.
            l1.Id = await BarcodeHelper.GetFirstAvailableId("MONKEY1", repo);
            l1.Name = "Made by Monkey!";

            await repo.Insert(l1);

            return l1;
        }

        return l1s[index] as TL1;
    }

    private Task<Page> GetRandomPage(IRepositoryReadContext repo) => GetRandomL2<Page, Document>(repo);

    private Task<DesignationScene> GetRandomDesignationScene(IRepositoryReadContext repo) => GetRandomL2<DesignationScene, DesignationScript>(repo);

    /// <summary>
    /// Retries random picks until it finds a treatment that has a parent and a file on disk. The
    /// do/while with count++ allows at most 101 picks, with repeats possible, then returns null.
    /// </summary>
    private async Task<Treatment> GetRandomTreatment(IRepositoryReadContext repo)
    {
        const int maxTries = 100;

        var filter = new MediaTypeInFilter(MediaType.Annotation);
        var treatments = await repo.Select<Treatment>(new RecordRange(filter));

        if (treatments.Count == 0)
        {
            return null;
        }

        Treatment treatment;
        var count = 0;

        do
        {
            var index = _random.Next(treatments.Count);
            treatment = treatments[index];

            if (treatment.Parent is null)
            {
                treatment = null;
            }
            else
            {
                var b = treatment.GetAbsoluteFilePath();

                if (!OblaRoContext.FileManager.IsFile(b))
                {
                    treatment = null;
                }
            }
        }
        while (treatment is null && count ++ < maxTries);

        return treatment;
    }

    /// <summary>
    /// Picks a random parent of the TParent media type with at least one child, loads its children,
    /// then picks one at random. Null is returned when no such parent exists or the loaded list is
    /// empty.
    /// </summary>
    private async Task<TL2> GetRandomL2<TL2, TParent>(IRepositoryReadContext repo) where TL2 : class, IL2Media where TParent : class, IL1Media, IParent<TL2>
    {
        var filter = new RecordFilterList
        {
            new MediaTypeInFilter(MediaRecord.GetMediaType(typeof(TParent))),
            new ChildCountFilter(0, ComparisonOperator.GreaterThan)
        };

        var l1s = await repo.Select<IL1Media>(new RecordRange(filter));

        if (l1s.Count == 0)
        {
            return null;
        }

        var index = _random.Next(l1s.Count);
        var l1 = l1s[index] as TParent;

        // The selected record must cast to TParent, since the filter above asked for that parent's
        // media type.
        Guard.IsNotNull(l1);

        await l1.LoadChildren(repo);

        var children = ((IParent<TL2>)l1).Children;

        if (children.Count == 0)
        {
            return null;
        }

        index = _random.Next(children.Count);

        return children[index];
    }

    /// <summary>
    /// Uniform pick over MonkeyDos as rebuilt by the last StartMonkey.
    /// </summary>
    private MonkeyDo GetRandomMonkeyDo()
    {
        var monkeyDos = MonkeyDos.ReadOnly;
        var index = _random.Next(monkeyDos.Count);

        return monkeyDos[index];
    }

    #endregion

    public bool ViewDesignations
    {
        get => _viewDesignations;
        set => Notifier.SetProperty(ref _viewDesignations, value);
    }

    public bool EditDesignations
    {
        get => _editDesignations;
        set => Notifier.SetProperty(ref _editDesignations, value);
    }

    public bool IsDesignationRuntimeLimited
    {
        get => _isDesignationRuntimeLimited;
        set => Notifier.SetProperty(ref _isDesignationRuntimeLimited, value);
    }

    public float DesignationRuntimeLimitSeconds
    {
        get => _designationRuntimeLimitSeconds;
        set => Notifier.SetProperty(ref _designationRuntimeLimitSeconds, value);
    }

    public DateTime StartTime
    {
        get => _startTime;
        set => Notifier.SetProperty(ref _startTime, value);
    }

    public DateTime? StopTime
    {
        get => _stopTime;
        set => Notifier.SetProperty(ref _stopTime, value);
    }

    public TimeSpan TimerElapsed
    {
        get => _timerElapsed;
        set => Notifier.SetProperty(ref _timerElapsed, value);
    }

    public TimeSpan? TimerRemaining
    {
        get => _timerRemaining;
        set => Notifier.SetProperty(ref _timerRemaining, value);
    }

    /// <summary>
    /// Shared run flag: set under SyncLock in StartMonkey, cleared under it in StopMonkey, and read
    /// by both loops without the lock.
    /// </summary>
    public bool IsMonkeyWorking
    {
        get => _isMonkeyWorking;
        set => Notifier.SetProperty(ref _isMonkeyWorking, value);
    }

    public string SpeedDescription
    {
        get => _speedDescription;
        set => Notifier.SetProperty(ref _speedDescription, value);
    }

    public bool ViewAnnotations
    {
        get => _viewAnnotations;
        set => Notifier.SetProperty(ref _viewAnnotations, value);
    }

    public bool EditAnnotations
    {
        get => _editAnnotations;
        set => Notifier.SetProperty(ref _editAnnotations, value);
    }

    public float SecondsBetweenOperations
    {
        get => _secondsBetweenOperations;
        // Acts only when SetProperty reports a change. It then updates SpeedDescription and raises
        // change notices for SpeedFactor and SecondsBetweenOperations.
        set
        {
            if (!Notifier.SetProperty(ref _secondsBetweenOperations, value, out _))
            {
                return;
            }

            OnSpeedChanged();

            OnPropertyChanged(nameof(SpeedFactor));
            OnPropertyChanged(nameof(SecondsBetweenOperations));
        }
    }

    /// <summary>
    /// Slider view of the pause: factor = 2 - seconds, so setting factor 1.5 gives 0.5 seconds, and
    /// 0 gives 2 seconds.
    /// </summary>
    public float SpeedFactor
    {
        get => MedianSecondsBetweenOperations - SecondsBetweenOperations;
        set => SecondsBetweenOperations = MedianSecondsBetweenOperations - value;
    }

    /// <summary>
    /// With the bounds below, the factor runs from -2 (4 seconds) to 2 (0 seconds).
    /// </summary>
    public float MaxSpeedFactor => MedianSecondsBetweenOperations - MinSecondsBetweenOperations;
    public float MinSpeedFactor => MedianSecondsBetweenOperations - MaxSecondsBetweenOperations;
    public float MaxSecondsBetweenOperations => 4.00f;
    public float MinSecondsBetweenOperations => 0.00f;
    /// <summary>
    /// (4 - 0) / 2 = 2.
    /// </summary>
    public float MedianSecondsBetweenOperations => (MaxSecondsBetweenOperations - MinSecondsBetweenOperations) / 2;

    public bool StopAtFirstError
    {
        get => _stopAtFirstError;
        set => Notifier.SetProperty(ref _stopAtFirstError, value);
    }

    public bool StopAtTimerElapsed
    {
        get => _stopAtTimerElapsed;
        set => Notifier.SetProperty(ref _stopAtTimerElapsed, value);
    }

    public float TimerMinutes
    {
        get => _timerMinutes;
        set => Notifier.SetProperty(ref _timerMinutes, value);
    }
}
