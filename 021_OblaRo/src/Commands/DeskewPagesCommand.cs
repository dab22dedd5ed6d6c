/*
 * Rotates pages to straighten their skew, working through the base batch-rotate command. Update
 * splits the selection by parent record and runs the base update once per parent, keeping a shared
 * PDF document referenced for the whole group. The base update in turn asks GetRotation for each
 * page's new angle. GetRotation measures skew on a downscaled image and keeps any existing
 * quarter-turn.
 */
using OblaRo.Collections;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;

[ServiceRegistration<IDeskewPagesCommand>]
public class DeskewPagesCommand : BatchMediaRotateCommandBase<IRecordCommandParameter>, IDeskewPagesCommand
{
    /// <summary>
    /// Marked long-running because each page is rendered and analysed.
    /// </summary>
    public DeskewPagesCommand(IMediaProvider mediaProvider, ICommandContext commandContext)
        : base(mediaProvider, commandContext)
        => IsLongRunning = true;

    public override string DisplayName => "Deskew Pages";

    public override string? SearchHints =>
        "crooked, tilted, slanted, straighten, scanned sideways";

    /// <summary>
    /// Applies no extra check: once the base class allows it, the command can run.
    /// </summary>
    protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
    {
        return true;
    }

    protected override async Task Update(IReadOnlyArray<IL2MediaWithFile> records,
        IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
    {
        // Hold a counted reference on each shared PDF document so that it stays open
        // while its pages are rotated, and update the pages one parent at a time.
        foreach (var group in records.GroupBy(r => r.Parent))
        {
            IDisposable? held = null;
            // Only parents that are shared Documents with a PDF path get a held reference; other
            // groups run with nothing held.
            if (group.Key is Document doc && doc.IsFileShared)
            {
                var path = doc.GetAbsoluteFilePath();
                if (CommandContext.FileManager.IsPdfPath(path))
                {
                    var imgPdfDoc = MediaProvider.GetImageablePdfDocument(path);
                    held = imgPdfDoc.HoldReference(status.CancellationToken);
                }
            }

            try
            {
                var groupRecords = group.ToReadOnly();
                // Each group's share of progress is its share of the selection, e.g. 5 of 20
                // records passes 0.25 to ToRange.
                await base.Update(groupRecords, param, caseContext,
                    status.ToRange((float)groupRecords.Count / records.Count));
            }
            finally
            {
                // Released after every group, even when the update throws or is cancelled.
                held?.Dispose();
            }
        }
    }

    protected override async Task<float> GetRotation(float currentDegreesClockwise,
        IL2MediaWithFile media, IRecordCommandParameter param, IExecutionStatus status)
    {
        if (media is not Page page)
        {
            // Any non-Page media cancels the operation rather than returning an angle.
            throw new OperationCanceledException();
        }

        // Use a downscaled version of the page, deskewing is just a heuristic
        var imageParams = new ImageParameters(MediaProvider.GetImageableFile(page),
            desiredVerticalResolution: 800);

        var skew = 0.0f;
        var image = MediaProvider.CreateImage(imageParams);
        // The image is referenced only while the skew is measured and always released in the
        // finally block.
        await image.AddReference(status.CancellationToken);
        try
        {
            var deskewer = new Deskewer();
            skew = deskewer.GetSkewAngle(image);
        }
        finally
        {
            await image.RemoveReference();
        }

        // The page is turned opposite to the measured skew to straighten it.
        var candidate = -skew;

        var errorTolerance = 10.0f;

        // If the detected skew is larger than the tolerance then keep the current rotation
        if (Math.Abs(candidate) > errorTolerance)
        {
            // A skew beyond 10 degrees in either direction is treated as unreliable, so the page
            // keeps its current rotation.
            return currentDegreesClockwise;
        }

        // Each band is 10 degrees either side of a quarter-turn, exclusive, e.g. 80 < current <
        // 100 counts as portrait.
        var isPortrait = 90.0f - errorTolerance < currentDegreesClockwise &&
                         currentDegreesClockwise < 90.0f + errorTolerance;
        var isFlippedUpSideDown = 180.0f - errorTolerance < currentDegreesClockwise &&
                                  currentDegreesClockwise < 180.0f + errorTolerance;
        var isLandscape = 270.0f - errorTolerance < currentDegreesClockwise &&
                          currentDegreesClockwise < 270.0f + errorTolerance;

        // Preserve an existing 90, 180 or 270 degree rotation
        if (isPortrait)
        {
            candidate += 90.0f;
        }
        else if (isFlippedUpSideDown)
        {
            candidate += 180.0f;
        }
        else if (isLandscape)
        {
            candidate += 270.0f;
        }
        // The old angle is discarded apart from the quarter-turn, e.g. current 92 with skew 3
        // gives -3 + 90 = 87; a current angle in no band returns just the negated skew.
        return candidate;
    }

    protected override string OperationVerb => "Deskew";
}
