using System.Diagnostics.CodeAnalysis;
using Autofac;
using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media.Transcripts;

namespace OblaRo.Presentation.Commands;

/// <summary>Scrolls the transcript text of a visual by <paramref name="DeltaLines" /> lines.</summary>
/// <remarks>
/// <para>
/// The offset is presentation state: it lives in the visual's transcript brush, so the scroll
/// is applied like any other composition change.
/// </para>
/// <para>
/// Relative by design: the command moves by a number of lines rather than naming an absolute
/// index. The clamp keeps the viewport on the document; a command that would not move the
/// offset produces no result.
/// </para>
/// </remarks>
public sealed record ScrollTranscriptTextCommand(
    Id<Visual> VisualId,
    float DeltaLines) : CompositionCommand;

/// <summary>Applies <see cref="ScrollTranscriptTextCommand" />.</summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<ScrollTranscriptTextCommand>))]
public sealed class ScrollTranscriptTextHandler
    : ICompositionCommandHandler<ScrollTranscriptTextCommand>
{
    /// <summary>Moves the offset, clamped to the content's lines. Fails when the visual has no
    /// manually offset transcript, its content cannot be resolved, or the offset would not change.</summary>
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition composition,
        ScrollTranscriptTextCommand command,
        [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;
        var builder = VisualBuilder.FromVisual(composition.Root);
        VisualBuilder? scene = builder.FindVisual(command.VisualId);

        // The visual must exist and its fill must be a transcript with a non-null manual offset; a
        // transcript without one is left alone rather than given a starting offset.
        if (
            scene?.Style.Fill is not Brush.Transcript { ManualLineOffset: { } offset } transcript ||
            !TranscriptContentStore.TryGet(transcript.ContentId, transcript.Revision, out var content))
        {
            return false;
        }

        // Clamped against the resolved content's line count.
        var next = Math.Clamp(offset + command.DeltaLines, 0f, Math.Max(0, content.Lines.Length - 1));
        // Reporting no result when the clamp leaves the offset unchanged keeps a scroll past
        // either end from producing an identical composition.
        if (next == offset)
        {
            return false;
        }

        // Only the fill's offset changes; the rest of the style and transcript is copied with
        // "with", so the content id and revision stay as they were.
        scene.Style = scene.Style with
        {
            Fill = transcript with { ManualLineOffset = next },
        };
        // The builder was taken from the root, so building it yields the whole tree with this one
        // visual changed.
        result = composition with { Root = builder.Build() };
        return true;
    }
}
