/*
 * Preloads a record's media, where the record is chosen by a query typed during a key-hook
 * capture. Execution starts the capture and waits on a TaskCompletionSource. The capture callback
 * looks up the query in the case repository and prefetches the matching record's media drawings
 * for the presentation. It reports the outcome through the messenger and then settles the source
 * so the command can finish. The command is unavailable while a capture is already in progress.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICacheRecordCommand))]
public class CacheRecordCommand : CaseScopedCommand, ICacheRecordCommand
{
    readonly IKeyHookService _keyHookService;
    readonly IMediaProvider _mediaProvider;

    public CacheRecordCommand(
        IMediaProvider mediaProvider,
        IKeyHookService keyHookService,
        ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Preload Media";
        Category = CommandCategory.Media;

        _keyHookService = keyHookService;
        _mediaProvider = mediaProvider;
    }

    protected override bool CanExecuteOverride(ICaseContext caseContext)
    {
        return !_keyHookService.IsCapturing;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // The Try result is ignored. When no view model is found, viewModel is null, which is not
        // an IPresentationDisplayViewModel, so feedback is hidden in the presentation.
        PresentationCommandHelper.TryGetPresentationViewModel(out IPresentationViewModel? viewModel, this.CommandContext);

        var tcs = new TaskCompletionSource();
        var captureOptions = new KeyHookCaptureOptions() { Caption = "Preload Media", HideFeedbackInPresentation = viewModel is not IPresentationDisplayViewModel };

        // Prefetch catches its own exceptions and routes every outcome into tcs.
        _keyHookService.BeginCapture(query => Prefetch(query,
            tcs,
            caseContext,
            status)
            .HandleFaulted(), captureOptions);

        // Execution finishes only after Prefetch settles tcs. If tcs is cancelled or faulted,
        // awaiting it throws, so Completed is returned only after a result has been set.
        await tcs.Task;

        return CommandResult.Completed;
    }

    async Task Prefetch(string query,
        TaskCompletionSource tcs,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        try
        {
            // A null or empty query cancels tcs instead of searching.
            if (string.IsNullOrEmpty(query))
            {
                tcs.TrySetCanceled();
                return;
            }

            IReadOnlyArray<IMediaRecord> records = await caseContext.Repository.Read(
                r => r.Find(query, new FindMediaOptions(RecordRange.First), status.CancellationToken));

            // When nothing matches, the record is null. Null, or a record without a file, fails
            // the pattern and leads to the "Not found" message.
            IMediaRecord record = records.SingleOrDefault();
            if (record is IMediaRecordWithFile recordWithFile)
            {
                try
                {
                    await _mediaProvider.PrefetchMediaDrawings(recordWithFile, this.CommandContext.NavigationService.Presentation);
                    this.CommandContext.Messenger.Notify($"Preloaded \"{record.Barcode}\"");
                }
                catch (Exception ex)
                {
                    // Prefetch failures are logged and reported but not passed on, so tcs still
                    // receives a result and the command completes.
                    Log.Warning("Failed to pre-load media.", LogAspect.Presentation, ex.ToString());
                    this.CommandContext.Messenger.Notify($"Preload failed \"{record.Barcode}\"");
                }
            }
            else
            {
                this.CommandContext.Messenger.Notify($"Not found: \"{query}\"");
            }

            tcs.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the status token cancels tcs. Any other exception, including a
            // failed repository read, faults it.
            tcs.TrySetCanceled();
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }
    }
}
