/*
 * Exports one script as video, either as a single file or as one file per group of scenes. It
 * first asks the composer for a playlist. When the export is split, each scene is composed once,
 * in order, and grouped by Partition. Each group is then wrapped in a playlist that returns those
 * precomposed scenes and is passed to the pipeline. After each file is written, NoteFrameRate
 * records a frame rate that differs from the profile's, and WriteCaptionSidecar may add a caption
 * file beside it. Problems are collected across all files and raised as one ExportException at the
 * end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Immutable;
using Autofac;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Humanizer;

using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Web;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Exports a script's composed playlist as video, either as a single file or
    /// split into one file per scene or auto-advance group, with an optional
    /// closed-caption sidecar next to each video file.
    /// </summary>
    public class PlaylistVideoExport : IExportToFile, IExport, IHasPath
    {
        private readonly IScriptRecord _script;
        private readonly EncodingProfile _profile;
        private readonly IPresentationComposer _composer;
        private readonly IVideoExportPipeline _pipeline;
        /// <summary>
        /// NoteFrameRate appends to this list for every file this instance exports, and nothing in
        /// this class clears it.
        /// </summary>
        private readonly List<(string FileName, FractionI FrameRate)> _matchedFrameRates = new List<(string, FractionI)>();

        public PlaylistVideoExport(IScriptRecord script, string outputPath, EncodingProfile profile, IExportContext exportContext, IPresentationComposer composer, IVideoExportPipeline pipeline)
        {
            _script = script;
            _profile = profile;
            _composer = composer;
            _pipeline = pipeline;
            ExportContext = exportContext;
            Path = outputPath;
        }

        /// <summary>
        /// Files whose encoded frame rate differs from the export profile's.
        /// </summary>
        public IReadOnlyList<(string FileName, FractionI FrameRate)> MatchedFrameRates => _matchedFrameRates;

        /// <summary>
        /// Records <paramref name="result"/>'s encoded frame rate when it differs
        /// from the export profile's.
        /// </summary>
        private void NoteFrameRate(VideoExportResult result)
        {
            // The type pattern also rejects a null Profile, so such results are never recorded;
            // only the file name is kept, not the full path.
            if (result.Profile is EncodingProfile profile && profile.FrameRate != _profile.FrameRate)
                _matchedFrameRates.Add((System.IO.Path.GetFileName(result.OutputPath), profile.FrameRate));
        }

        public async Task Export(IExecutionStatus status)
        {
            status.Message = DisplayName;
            ExportSettings settings = ExportContext.Settings;

            // With no settings, every Suppress flag is false, so links, the transcript band and
            // the background are all included.
            PlaylistComposeOptions composeOptions = new PlaylistComposeOptions
            {
                SuppressAuthoredLinks = settings != null && !settings.IncludeDesignationLinksInVideoExport,
                SuppressTranscriptBand = settings != null && !settings.IncludeDesignationTextInVideoExport,
                SuppressPresentationBackground = settings != null && !settings.IncludePresentationBackgroundInVideoExport
            };

            // The with expression copies the default options and replaces only the aspect, which
            // falls back to the default when app or presentation settings are null.
            VideoExportOptions videoExportOptions = VideoExportOptions.Default with
            {
                PresentationAspect = ExportContext.AppSettings?.Presentation?.Aspect ?? default
            };

            Playlist playlist = await _composer.ComposePlaylist(_script, ExportContext.Repository, composeOptions);
            // This check runs before any file is written, so an empty playlist produces no output
            // at all.
            if (playlist.Entries.IsEmpty)
                throw new ExportException($"'{DisplayName}' contains no exportable scenes.");

            VideoSeparationMethod separation = settings?.VideoSeparationMethod ?? VideoSeparationMethod.None;
            // A playlist with one entry is written as a single file even when separation is
            // requested.
            if (separation == VideoSeparationMethod.None || playlist.Entries.Length <= 1)
            {
                VideoExportResult result = await _pipeline.Export(playlist, _profile, Path, status, videoExportOptions);
                NoteFrameRate(result);

                // The sidecar is written before the issue check, so captions still appear next to
                // a video that is then reported as having issues.
                await WriteCaptionSidecar(result, settings);

                if (result.HasIssues)
                    throw new ExportException(DescribeIssues(DisplayName, result));

                return;
            }

            // Compose each scene once, handing the media still linked at its end
            // to the next scene's context.
            List<(PlaylistEntry Entry, PlaylistScene Scene)> composed = new List<(PlaylistEntry, PlaylistScene)>(playlist.Entries.Length);
            // Scenes must be composed one after another in playlist order, because each scene's
            // context carries the media still linked at the end of the scene before it.
            SceneComposeContext context = SceneComposeContext.Initial;

            foreach (PlaylistEntry entry in playlist.Entries)
            {
                PlaylistScene scene = await entry.ComposeScene(context, status.CancellationToken);

                context = new SceneComposeContext { LinkedMedia = scene.LinkedMediaAtEnd };
                composed.Add((entry, scene));
            }

            List<List<(PlaylistEntry Entry, PlaylistScene Scene)>> groups = Partition(composed, separation);

            string directory = System.IO.Path.GetDirectoryName(Path) ?? string.Empty;
            string extension = System.IO.Path.GetExtension(Path);
            // Math.Max keeps the divisor at least one second, which avoids division by zero. For
            // scenes of 30 s and 90 s, the groups receive progress fractions of 0.25 and 0.75.
            double totalSeconds = Math.Max(1, composed.Sum(c => c.Scene.PlayedDuration.TotalSeconds));
            List<string> issues = new List<string>();

            foreach (var group in groups)
            {
                // Cancellation is checked before each group, so a cancel stops the export before
                // the next file starts.
                status.ThrowIfCancellationRequested();

                // For a group labelled Intro to Outro, the name becomes "Name - Intro - Outro"; a
                // single scene, or a group whose first and last labels are the same, gets "Name -
                // Intro".
                string first = group[0].Entry.Label, last = group[group.Count - 1].Entry.Label;
                string groupName = group.Count == 1 || string.Equals(first, last, StringComparison.Ordinal)
                    ? $"{DisplayName} - {first}"
                    : $"{DisplayName} - {first} - {last}";

                // A group with nothing to show gets no file; it is reported after the batch.
                if (group.All(c => c.Scene.Composition == Composition.Empty || c.Scene.Clock.Duration <= PlaylistOrchestrator.EndTolerance))
                {
                    // A scene counts as unplayed when its clock duration is at or below
                    // PlaylistOrchestrator.EndTolerance.
                    issues.Add(groupName + ": no exportable scene — " + string.Join("; ", group.Select(c => $"'{c.Entry.Label}' composes to nothing or is not played")) + ".");
                    continue;
                }

                // One export writes several group files, so "apply to all" is offered.
                string groupPath = await ExportContext.ConfirmOutputFilePath(
                    System.IO.Path.Combine(directory, SanitizeFileName(groupName) + extension),
                    showApplyToAll: true);

                // ComposeScene ignores the context and token it is given and returns the scene
                // composed earlier, so the pipeline reuses the linked-media chain built across the
                // whole script.
                Playlist groupPlaylist = new Playlist
                {
                    Entries = group.Select(c => new PlaylistEntry
                    {
                        Label = c.Entry.Label,
                        Tag = c.Entry.Tag,
                        ComposeScene = (_, _) => Task.FromResult(c.Scene)
                    }).ToImmutableArray()
                };

                float fraction = (float)(group.Sum(c => c.Scene.PlayedDuration.TotalSeconds) / totalSeconds);
                // ToRange hands the pipeline a status tied to this group's share of the total
                // played time.
                VideoExportResult groupResult = await _pipeline.Export(groupPlaylist, _profile, groupPath, status.ToRange(fraction), videoExportOptions);
                NoteFrameRate(groupResult);

                await WriteCaptionSidecar(groupResult, settings);

                // Issues are collected instead of thrown here, so the remaining groups are still
                // exported.
                if (groupResult.HasIssues)
                    issues.Add(DescribeIssues(System.IO.Path.GetFileNameWithoutExtension(groupPath), groupResult));
            }

            // Empty-group notes and pipeline issues are combined into one exception, one entry per
            // line.
            if (issues.Count > 0)
                throw new ExportException(string.Join(Environment.NewLine, issues));
        }

        /// <summary>
        /// Writes the exported scenes' designations into a closed-caption sidecar next
        /// to the video file when closed captions are enabled, timing each to its scene.
        /// An export without any designations writes nothing.
        /// </summary>
        private async Task WriteCaptionSidecar(VideoExportResult result, ExportSettings settings)
        {
            // Captions need settings, the closed-caption option turned on, and a profile that has
            // video.
            if (settings == null || !settings.IncludeClosedCaptionsInVideo || !_profile.HasVideo)
                return;

            // Only scenes whose Tag is a scene record with a Designation attachment are kept, each
            // paired with its time range in the output file.
            List<(Models.Designation, TimeRange)> timed = result.Scenes
                .Where(t => t.Tag is Models.ISceneRecord s && s.Attachment is Models.Designation)
                .Select(t => ((Models.Designation)((Models.ISceneRecord)t.Tag).Attachment!, t.OutputRange))
                .ToList();

            if (timed.Count == 0)
                return;

            // The caption path is the video path with the caption format's extension, and it is
            // confirmed like a video path.
            string outputPath = await ExportContext.ConfirmOutputFilePath(
                System.IO.Path.ChangeExtension(result.OutputPath, settings.ClosedCaptionFormat.GetExtension()),
                showApplyToAll: true);

            await ClosedCaptionExport<IScriptRecord>
                .ForScript(settings.ClosedCaptionFormat, _script, outputPath, ExportContext)
                .ExportTimed(timed);
        }

        /// <summary>
        /// Splits the composed scenes into export groups. With auto-advance grouping,
        /// consecutive auto-advancing scenes share a group with the scene that follows
        /// them; otherwise every scene is its own group.
        /// </summary>
        internal static List<List<(PlaylistEntry Entry, PlaylistScene Scene)>> Partition(IReadOnlyList<(PlaylistEntry Entry, PlaylistScene Scene)> composed, VideoSeparationMethod separation)
        {
            // Example with AutoAdvance flags A yes, B yes, C no, D no: the groups are [A, B, C]
            // and [D]. Auto-advancing scenes at the very end form a final group of their own, and
            // empty input returns an empty list.
            List<List<(PlaylistEntry Entry, PlaylistScene Scene)>> groups = new List<List<(PlaylistEntry Entry, PlaylistScene Scene)>>();
            List<(PlaylistEntry Entry, PlaylistScene Scene)> current = null;

            foreach (var entry in composed)
            {
                if (current == null)
                {
                    current = new List<(PlaylistEntry Entry, PlaylistScene Scene)>();
                    groups.Add(current);
                }

                current.Add(entry);

                // Setting current to null closes the group, so the next entry starts a new one;
                // with any other separation method, every entry closes its group.
                if (separation != VideoSeparationMethod.ByAutoAdvanceGroup || !entry.Scene.AutoAdvance)
                    current = null;
            }

            return groups;
        }

        private static string SanitizeFileName(string name) => PathHelper.SanitizeFilename(name, '_', false);

        /// <summary>Describes every scene whose export was skipped or came out blank.</summary>
        internal static string DescribeIssues(string displayName, VideoExportResult result)
        {
            // Skipped and blank scenes are merged and sorted by Index, so the report follows scene
            // order.
            List<SceneExportIssue> issues = result.SkippedScenes.Concat(result.BlankScenes).OrderBy(i => i.Index).ToList();
            string details = string.Join(Environment.NewLine, issues.Select(i => "  " + i));

            // The count only changes the wording: "one scene" versus "N scenes".
            return issues.Count == 1
                ? $"'{displayName}' was exported, but one scene could not be exported as composed:{Environment.NewLine}{details}"
                : $"'{displayName}' was exported, but {issues.Count} scenes could not be exported as composed:{Environment.NewLine}{details}";
        }

        public IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            // The clone shares the script, profile, context, composer and pipeline, but starts
            // with an empty frame-rate list.
            return new PlaylistVideoExport(_script, newOutputPath, _profile, ExportContext, _composer, _pipeline);
        }

        public IExportContext ExportContext { get; }
        /// <summary>
        /// The script label is the base of every group file name and of all exception messages.
        /// </summary>
        public string DisplayName => _script.GetLabel();
        public string Path { get; }
    }
}
