/*
 * Builds export DTOs from repository records (scripts with their clips and designations,
 * notebooks, depositions) and migrates stored application settings from older versions. Script
 * export loads child records from the repository and builds one ScriptDto. Its scene treatments
 * are built first so that clip records and scenes can reference that array. Deposition export
 * resolves transcript name, date and id through the toolkit and writes the result back into the
 * deposition, its transcript and the DTO. Settings upgrades run the v4 steps and then the v5
 * steps, each comparing the stored version string against ascending thresholds.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Dto.Drawing;
using OblaRo.Dto.Settings;

namespace OblaRo.Dto;

public static class DtoHelper
{
    /// <summary>
    /// Fills the export with exactly one ScriptDto. When transcripts are requested, it also adds
    /// one DepositionDto per distinct deposition reached from the script's scenes.
    /// </summary>
    public static async Task Load(
        this ScriptExportDto dto,
        IScriptRecord source,
        AnnotationInclusion includeAnnotations,
        bool includeTranscripts,
        IRepositoryReadContext repo,
        IReadOnlyList<Highlighter> highlighters,
        IFileManager fileManager)
    {
        // Children must be loaded before Children is read below; CreateScriptDto repeats this load
        // on the same record.
        await source.LoadChildren(repo);

        var scenes = source.Children.ReadOnly.ToReadOnly<ISceneRecord>();

        dto.Scripts =
        [
            await CreateScriptDto(source, includeAnnotations, repo, highlighters),
        ];

        if (includeTranscripts)
        {
            // Walks two Parent levels up from each scene's Designation attachment. Scenes with a
            // non-Designation attachment or a missing parent yield null and are dropped, and two
            // designations under the same deposition produce one entry.
            var depos = scenes.Select(s => (s.Attachment as Designation)?.Parent?.Parent).WhereNotNull().DistinctByEquivalence().ToReadOnly();
            dto.Depositions = new DepositionDto[depos.Count];

            // Depositions are created one at a time, so the array keeps the order in which each
            // deposition first appeared.
            for (var i = 0; i < depos.Count; i++)
                dto.Depositions[i] = await DepositionDto.Create(depos[i], repo, fileManager);
        }
    }

    /// <summary>
    /// Copies a clip or designation into its DTO, formatting dates with the "G" pattern and using
    /// an empty string when a date is absent. Timing fields are filled only when a Limit exists.
    /// Designations also get transcript lines and links that reference the given treatments array,
    /// which may be null.
    /// </summary>
    public static async Task Load(
        this ClipRecordDto dto,
        IClipRecord source,
        SceneTreatmentDto[] treatments,
        IRepositoryReadContext repo)
    {
        dto.AutoId = source.AutoId;
        dto.Name = source.Name;
        // Null when either of the two parent levels is missing.
        dto.L1MediaId = source.Parent?.Parent?.Barcode;
        dto.ModifiedOn = source.ModifiedOn?.ToString("G") ?? string.Empty;
        dto.ModifiedBy = "";
        dto.CreatedOn = source.CreatedOn.ToString("G");
        dto.CreatedBy = "";
        dto.AdmittedOn = source.AdmittedOn?.ToString("G") ?? string.Empty;
        dto.HighlighterId = source.Limit?.HighlighterId ?? 0;
        // A Clip gets NoScene yes and HasText no, a Designation the reverse, and a record that is
        // neither gets no for both.
        dto.NoScene = source is Clip ? true.ToYesNo() : false.ToYesNo();
        // Non-designations and designations without attributes both report no.
        dto.ScrollText = (source as Designation)?.Attributes?.ScrollText.ToYesNo() ?? false.ToYesNo();
        dto.IsVideoHidden = (source as Designation)?.Attributes?.HideVideo.ToYesNo() ?? false.ToYesNo();
        dto.HasText = source is Designation ? true.ToYesNo() : false.ToYesNo();
        // Only a Clip with a parent gives a non-zero id here; otherwise the fallback below may
        // supply one from the limit.
        dto.VideoId = (source as Clip)?.Parent?.BarcodeId ?? 0;

        var limit = source.Limit;
        if (limit != null)
        {
            var tr = source.TimeRange;
            dto.LastPgLn = limit.LastPgLn;
            dto.FirstPgLn = limit.FirstPgLn;
            dto.StopTuned = limit.IsStopTuned.ToYesNo();
            dto.StartTuned = limit.IsStartTuned.ToYesNo();
            // Times are stored as fractional seconds, e.g. a begin of 1 minute 2.5 seconds becomes
            // 62.5.
            dto.StartTime = tr.Begin.TotalSeconds;
            dto.StopTime = tr.End.TotalSeconds;

            // The segment barcode is used only when the clip parent gave nothing, so a Clip's own
            // parent barcode takes precedence.
            if (dto.VideoId == 0)
                dto.VideoId = limit.SegmentBarcodeId;
        }

        dto.MediaId = source.Barcode;

        if (source is Designation d)
        {
            var lines = d.GetDesignationLines(false);
            dto.TranscriptLines = lines.SelectToArray(l => new TranscriptLineDto(l));

            // Links are built from the designation's children, so those children are loaded first.
            await d.LoadChildren(repo);
            dto.Links = d.Children.ReadOnly.SelectToArray(c => new LinkDto(c, treatments));
        }
    }

    /// <summary>
    /// Completes synchronously and returns a finished task to match the shape of the other Load
    /// overloads.
    /// </summary>
    public static Task Load(
        this NotebookExportDto dto,
        IReadOnlyArray<Notebook> source,
        bool includeSubnotebooks)
    {
        dto.Notebooks = source.SelectToArray(s => new NotebookDto(s, includeSubnotebooks));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false without changes when the DTO, deposition or transcript is null, or when the
    /// toolkit returns no info. Otherwise it updates the transcript date and deponent, the
    /// deposition flags, id and name, and the DTO fields, then returns true.
    /// </summary>
    public static async Task<bool> TryEnsureNameDateAndId(
        this DepositionDto dto,
        Deposition depo,
        ITranscriptToolkit tk)
    {
        if (dto == null || depo == null || depo.Transcript == null)
            return false;

        var transcript = depo.Transcript;
        // The DTO's yes flag wins. Otherwise the deposition attribute is used when attributes
        // exist. Otherwise the transcript counts as non-deposition when only a last name is given,
        // e.g. first null and last "Smith" gives true.
        var ft = dto.IsNonDepoTranscript == true.ToYesNo()
            || (depo.Attributes?.IsNonDepoTranscript ?? (dto.DepoFirstName == null && dto.DepoLastName != null));

        var transcriptInfo = await tk.GetTranscriptInfo(
            dto.DepoFirstName,
            dto.DepoLastName,
            transcript?.Date,
            depo.Id,
            ft,
            depo.RegisteredFrom,
            transcript.LinesPerPage);

        if (transcriptInfo == null)
            return false;

        // The toolkit's date is written to the transcript first, and the DTO's date and time
        // strings are derived from that stored value.
        transcript.Date = transcriptInfo.Value.Date;
        dto.Date = transcript.Date.ToTranscriptDateString();
        dto.Time = transcript.Date.ToTranscriptTimeString();

        // For a non-deposition transcript the whole name goes into the last-name field; the DTO's
        // first name is left as it was.
        if (transcriptInfo.Value.IsNonDepoTranscript)
        {
            transcript.Deponent = transcriptInfo?.TranscriptName;
            depo.GetAttributes().IsNonDepoTranscript = true;
            dto.DepoLastName = transcriptInfo?.TranscriptName ?? string.Empty;
        }
        else
        {
            transcript.Deponent = TranscriptToolkit.JoinName(transcriptInfo?.DeponentFirstName, transcriptInfo?.DeponentLastName, true);

            // The flag is cleared only when attributes already exist and it is set.
            if (depo.Attributes?.IsNonDepoTranscript == true)
                depo.Attributes.IsNonDepoTranscript = false;

            dto.DepoFirstName = transcriptInfo?.DeponentFirstName ?? string.Empty;
            dto.DepoLastName = transcriptInfo?.DeponentLastName ?? string.Empty;
        }

        var hasId = !string.IsNullOrWhiteSpace(depo.Id);
        var hasName = !string.IsNullOrWhiteSpace(depo.Name);

        // A missing id, or info the toolkit marks as modified, regenerates the default name and
        // uses it as the id. Only this branch updates the DTO's MediaId. When only the name is
        // missing, it is copied from the existing id.
        if (!hasId || transcriptInfo?.IsModified == true)
        {
            depo.SetDefaultName();
            depo.Id = depo.Name;
            dto.MediaId = depo.Id ?? string.Empty;
        }
        else if (!hasName)
        {
            depo.Name = depo.Id;
        }

        // Runs on every successful call, after the name and date have been settled.
        transcript.SetDefaultFilename();

        return true;
    }

    /// <summary>
    /// Order matters: each clip's children are loaded before link annotations are gathered.
    /// Treatments are built before clip records, and clip records before scenes, because later DTOs
    /// receive the earlier arrays.
    /// </summary>
    private static async Task<ScriptDto> CreateScriptDto(
        IScriptRecord source,
        AnnotationInclusion includeAnnotations,
        IRepositoryReadContext repo,
        IReadOnlyList<Highlighter> highlighters)
    {
        await source.LoadChildren(repo);

        var scenes = source.Children.ReadOnly.ToReadOnly<ISceneRecord>();
        // Scenes whose attachment is not a clip record are skipped, so indexes in clips do not
        // line up with indexes in scenes.
        var clips = scenes.SelectToReadOnlyWhereNotNull(s => s.Attachment as IClipRecord);
        var designations = clips.OfType<Designation>().ToReadOnly();

        foreach (var c in clips)
            await c.LoadChildren(repo);

        var dto = new ScriptDto();

        // Annotations come from each scene attachment and from each designation child's
        // attachment. They are de-duplicated, kept only if they have a treatment file, then
        // filtered by the inclusion flags. For example, with only Treatments set, Clip and
        // Designation annotations are removed.
        if (includeAnnotations != AnnotationInclusion.None)
        {
            var treatmentAnnotations = scenes
                .SelectMany(s => (s.Attachment as IAnnotationRecord)?.SharedAnnotations.ReadOnly ?? ReadOnlyArray<IAnnotationRecord>.Empty);

            var linkAnnotations = designations
                .SelectMany(d => d.Children.SelectMany(c => (c.Attachment as IAnnotationRecord)?.SharedAnnotations.ReadOnly ?? ReadOnlyArray<IAnnotationRecord>.Empty));

            var annotations = treatmentAnnotations
                .Concat(linkAnnotations)
                .DistinctByEquivalence()
                .Where(a => a.HasTreatmentFile)
                .ToReadOnly();

            if (!includeAnnotations.HasFlag(AnnotationInclusion.Treatments))
                annotations = annotations.Where(a => a is not Treatment).ToReadOnly();
            if (!includeAnnotations.HasFlag(AnnotationInclusion.Clips))
                annotations = annotations.Where(a => a is not Clip).ToReadOnly();
            if (!includeAnnotations.HasFlag(AnnotationInclusion.Designations))
                annotations = annotations.Where(a => a is not Designation).ToReadOnly();

            // When nothing survives the filters, Treatments stays null and null is what clip
            // records and scenes receive.
            if (annotations.Count > 0)
            {
                dto.Treatments = new SceneTreatmentDto[annotations.Count];
                for (var i = 0; i < annotations.Count; i++)
                    dto.Treatments[i] = CreateSceneTreatmentDto(annotations[i]);
            }
        }

        dto.ClipRecords = new ClipRecordDto[clips.Count];
        for (var i = 0; i < clips.Count; i++)
        {
            var c = new ClipRecordDto();
            await c.Load(clips[i], dto.Treatments, repo);
            dto.ClipRecords[i] = c;
        }

        dto.Name = source.Name;
        dto.MediaId = source.Id;
        dto.Scenes = scenes.SelectToArray(s => new SceneDto(s, dto.Treatments, dto.ClipRecords));

        // Collects the distinct highlighter ids used by designation limits; designations without a
        // limit or id contribute nothing.
        var highlighterIds = designations
            .Select(d => d.Limit?.HighlighterId)
            .WhereHasValue()
            .Distinct()
            .OrderBy(h => h)
            .ToList();

        // The result follows the order of the highlighters argument. Used ids with no matching
        // highlighter produce no entry.
        var av = highlighters
            .Where(h => highlighterIds.Contains(h.Id))
            .Select(h => new DesignationHighlighterDto(h)).ToArray();

        dto.Highlighters = av;

        return dto;
    }

    private static SceneTreatmentDto CreateSceneTreatmentDto(IAnnotationRecord source) =>
        new SceneTreatmentDto
        {
            AutoId = source.AutoId,
            Treatment = CreateTreatmentDto(source),
            Flags = (int)source.Flags,
            DisplayOrder = source.DisplayOrder,
            MediaId = source.Barcode,
        };

    /// <summary>
    /// Prefers the saved treatment file, read as XML. If no file is found, a Clip that does not
    /// require one is built directly from the clip; any other case throws
    /// InvalidOperationException. Rotation, flags, name and shared ids are then overlaid from the
    /// record.
    /// </summary>
    public static Drawing.TreatmentDto CreateTreatmentDto(IAnnotationRecord source)
    {
        Drawing.TreatmentDto? dto = null;

        if (!source.TryFindExistingMediaPath(out var path))
        {
            if (!source.IsTreatmentFileRequired() && source is Clip clip)
            {
                dto = new Drawing.TreatmentDto(clip);
                // The XML load below is skipped because the DTO already exists, so this path is
                // not read.
                path = source.GetAbsoluteFilePath();
            }
            else
                throw new InvalidOperationException("Saved annotation file not found.");
        }

        if (dto == null)
            dto = XmlUtil.Load<Drawing.TreatmentDto>(path);

        var fill = dto.Media?.Style?.Fill;
        // Rotation is copied only when the treatment has a fill and the parent's attributes
        // implement IAnnotateableAttributes.
        if (fill != null && source.Parent?.Attributes is IAnnotateableAttributes sa)
            fill.RotationDegrees = sa.RotationDegrees;

        dto.Flags = (int)source.Flags;
        dto.Name = source.Name;
        dto.MediaId = source.MediaId.ToString();
        dto.SharedTreatmentMediaIds = source.GetSharedMediaIds<Treatment>().SelectToArray(s => s.ToString());
        dto.SharedClipMediaIds = source.GetSharedMediaIds<Clip>().SelectToArray(s => s.ToString());

        return dto;
    }

    /// <summary>
    /// Both steps read the unchanged s.Version, so each compares against the version originally
    /// stored.
    /// </summary>
    public static void ApplyUpgrades(Settings.AppSettingsDto s)
    {
        ApplyUpgrades_v4(s);
        ApplyUpgrades_v5(s);
    }

    public static void ApplyUpgrades_v4(Settings.AppSettingsDto s)
    {
        // Version compares parts numerically, so "4.0.9" is less than "4.0.10". A null or
        // malformed version string makes this constructor throw.
        var sv = new Version(s.Version);

        // Each block runs on its own when the stored version is below its threshold. A file stored
        // at 4.0.8 passes through every later block in turn.
        if (sv < new Version("4.0.9"))
        {
            if (s.PresentationSettings != null)
            {
                s.PresentationSettings.HoverIndicatorStyle = default;
                s.PresentationSettings.SelectionIndicatorStyle = default;
            }
        }

        if (sv < new Version("4.0.10"))
        {
            if (s.PresentationSettings != null)
                s.PresentationSettings.MediaPrefetchDelayMilliseconds = default;
        }

        if (sv < new Version("4.0.12"))
            s.ReleaseTrack = default;

        if (sv < new Version("4.0.14"))
        {
            // Only the Invisible preset is cleared; other sizes and an unset value are kept.
            if (s.DesignationSettings != null
                && s.DesignationSettings.VideoSize.TryGetValue(out var vs)
                && vs == VideoSizePreset.Invisible)
                s.DesignationSettings.VideoSize = null;
        }

        if (sv < new Version("4.0.15"))
            s.Workspaces = default;

        if (sv < new Version("4.1.17"))
        {
            var ts = s.PrintSettings?.Templates;
            if (ts != null)
            {
                // Templates are matched to the first default template by name, and those matches
                // get ScaleToFit and CanEditFields turned off.
                var ft = PrintTemplate.Defaults[0];
                foreach (var t in ts)
                {
                    var fa = t.Fields;
                    if (fa != null)
                    {
                        foreach (var f in fa)
                        {
                            // Only fields that are explicitly disabled, positioned top-centre and
                            // empty receive the bracketed Bates number. Fields with unset enabled
                            // or position values are left alone.
                            if (f.IsEnabled.TryGetValue(out var fe)
                                && !fe
                                && f.Position.TryGetValue(out var fp)
                                && fp == LabelPosition.TopCenter
                                && string.IsNullOrEmpty(f.Value))
                                f.Value = LabelContent.BatesNumber.EncloseInBrackets();
                        }
                    }

                    if (t.Name == ft.Name)
                    {
                        t.ScaleToFit = false;
                        t.CanEditFields = false;
                    }
                }
            }

            var it = s.ExportSettings?.ImageWriterSettings;
            var labels = it?.Labels;
            if (labels != null && it != null)
            {
                // The new label is inserted only when there are exactly two labels and neither is
                // bottom-centre, e.g. [A, B] becomes [A, Bates, B].
                var bc = labels.Any(l => l.Position.TryGetValue(out var p) && p == LabelPosition.BottomCenter);
                if (!bc && labels.Length == 2)
                {
                    var r = new LabelField(LabelContent.BatesNumber) { Position = LabelPosition.BottomCenter };
                    it.Labels = [labels[0], new LabelFieldDto(r), labels[1]];
                }
            }
        }

        if (sv < new Version("4.1.19"))
        {
            var ss = s.DesignationSettings?.ScrollingTextSettings;
            if (ss != null && ss.TextStyle != null)
            {
                // The emphasized style is a copy of the text style with a solid white fill.
                var tt = new TextStyle();
                ss.TextStyle.CopyTo(tt, false);
                ss.EmphasizedTextStyle = new StyleDto(tt) { Fill = new BrushDto(Brushes.SolidWhite) };

                var ms = ss.MaskStyle;
                var tf = ss.TextStyle?.Fill;

                if (ms != null && tf != null && ms.Opacity.TryGetValue(out var mo))
                {
                    // Alpha is (1 - opacity) × 255 truncated to a byte, e.g. opacity 0.25 gives
                    // 191.25 and then 191, and opacity 0 gives 255.
                    var tc = OblaRo.Drawing.Colors.White.SetAlpha((byte)((1 - mo) * byte.MaxValue));
                    tf.BlendColor = tc;
                }
            }
        }

        if (sv < new Version("4.1.21"))
        {
            var es = s.ExportSettings;
            // The old combined setting seeds both of the separate text and links settings with the
            // same value.
            if (es != null && es.IncludeDesignationTextAndLinksInVideoExport.TryGetValue(out var ed))
            {
                es.IncludeDesignationTextInVideoExport = ed;
                es.IncludeDesignationLinksInVideoExport = ed;
            }

            var rs = s.RegistrationSettings;
            if (rs != null && rs.AudioFileExtensions.TryGetValue(out var ae))
            {
                // Extensions are space-separated, and Replace changes every "aiff" substring in
                // the string, not only whole entries.
                var aeList = ae.Split(' ');
                if (aeList.Contains("aiff") && !aeList.Contains("aif"))
                    rs.AudioFileExtensions = ae.Replace("aiff", "aiff aif");
            }
        }

        if (sv < new Version("4.1.22"))
        {
            if (s.PresentationSettings != null)
                s.PresentationSettings.TranscriptTextSettings = default;
        }

        if (sv < new Version("4.1.23"))
        {
            if (s.DiagnosticSettings != null)
                s.DiagnosticSettings.LogLevel = s.DiagnosticSettings.LogFileLevel;
        }

        if (sv < new Version("4.1.24"))
        {
            if (s.DesignationSettings != null
                && s.DesignationSettings.DefaultHighlighters.TryCreateEach(out var hs, distinct: false))
            {
                // The overlap highlighter is appended only when no highlighter has id 9;
                // duplicates are kept because distinct is false.
                var ok = hs.Any(h => h.Id == 9);
                if (!ok)
                {
                    hs = hs.Append(DesignationSettings.DefaultOverlapHighlighter);
                    s.DesignationSettings.DefaultHighlighters = hs.SelectToArray(h => new HighlighterSettingsDto(h));
                }
            }
        }

        if (sv < new Version("4.3.1"))
        {
            var ps = s.PresentationSettings;
            if (ps != null && ps.ShowRemainingDepoRunTimeInStatusBar.TryGetValue(out var sr))
            {
                if (sr == true)
                    ps.ShowPlaybackTimeInStatusBar = StatusBarPlaybackTimeMode.Remaining;
                else
                    ps.ShowPlaybackTimeInStatusBar = StatusBarPlaybackTimeMode.None;
            }

            var ds = s.DesignationSettings;
            // The old format is copied only when the new setting has no value.
            if (ds != null && ds.DepoRunSplitNameFormat != null && ds.DesignationScriptSplitNameFormat == null)
                ds.DesignationScriptSplitNameFormat = ds.DepoRunSplitNameFormat;

            // Renamed media types are removed and then appended, so they move to the end of the
            // list. A non-null tl implies PrintSettings was non-null when dereferenced below.
            var tl = s.PrintSettings?.MediaTypes?.ToList();
            if (tl?.Contains("MediaScriptScene") == true)
            {
                tl.Remove("MediaScriptScene");
                tl.Add("MediaScene");
            }

            if (tl?.Contains("DepoRunScene") == true)
            {
                tl.Remove("DepoRunScene");
                tl.Add("DesignationScene");
            }

            if (tl != null)
                s.PrintSettings!.MediaTypes = tl.ToArray();

            if (s.AudioVisualSettings != null)
            {
                s.AudioVisualSettings.Encoder = default;
                s.AudioVisualSettings.Player = default;
            }
        }

        if (sv < new Version("4.3.2"))
        {
            if (s.DatabaseSettings != null)
                s.DatabaseSettings.ChangePollingInterval = default;
        }

        if (sv < new Version("4.3.4"))
            s.ResetUIHardwareAccelerationOnAppFocus = default;

        if (sv < new Version("4.3.8"))
        {
            var rs = s.RegistrationSettings;
            if (rs != null && rs.AudioFileExtensions.TryGetValue(out var exts))
            {
                var extList = exts.Split(' ');

                if (!extList.Contains("amr"))
                {
                    // The new extension is added and the whole list re-sorted case-insensitively.
                    var extFinal = extList.Append("amr").OrderBy(a => a, StringComparer.OrdinalIgnoreCase).Join();
                    rs.AudioFileExtensions = extFinal;
                }
            }
        }

        if (sv < new Version("4.3.9"))
        {
            // The whole PrintSettings is reset, which discards the template and media type changes
            // made above for files older than 4.3.9.
            if (s.PrintSettings != null)
                s.PrintSettings = default;
        }

        if (sv < new Version("4.3.10"))
        {
            var ts = s.DesignationSettings?.TranscriptToolbarSettings;
            if (ts != null)
                ts.IsAddFullTranscriptAsNewListButtonVisible = true;
        }

        if (sv < new Version("4.3.11"))
        {
            var ds = s.DiagnosticSettings;
            var ps = s.PresentationSettings;
            // Presentation error suppression is set to the inverse of the diagnostic ShowErrors
            // value.
            if (ps != null && ds != null && ds.ShowErrors.TryGetValue(out var se))
                ps.SuppressErrorsWhenPresenting = !se;
        }

        if (sv < new Version("4.4.2"))
        {
            var a = s.AudioVisualSettings;
            if (a != null)
            {
                // A freshly defaulted settings object supplies the rates that replace the stored
                // ones.
                var av = new AudiovisualSettings();
                av.SetDefaults();
                a.FastForwardRates = DataValue.Serialize(av.FastForwardRates);
                a.FastReverseRates = DataValue.Serialize(av.FastReverseRates);
            }
        }

        if (sv < new Version("4.4.4"))
        {
            var d = s.DatabaseSettings;
            if (d != null)
                d.AutoOptimizeOnOpen = false;
        }

        if (sv < new Version("4.4.5"))
        {
            var d = s.DatabaseSettings;
            if (d != null)
                d.JournalMode = DatabaseJournalMode.Delete;
        }

        if (sv < new Version("4.5.3"))
        {
            var d = s.ImageStamperSettings;
            if (d != null)
                d.Colors = null;
        }
    }

    public static void ApplyUpgrades_v5(Settings.AppSettingsDto s)
    {
        // The v5 steps are skipped entirely when the running application version is below 5.0.0.
        if (Globals.Version < new Version("5.0.0"))
            return;

        var sv = new Version(s.Version);

        if (sv < new Version("5.0.0"))
        {
            var rs = s.RegistrationSettings;
            if (rs != null && rs.ImageFileExtensions.TryGetValue(out var exts))
            {
                var extList = exts.Split(' ');

                // Both heic and heif are added when either is missing. Distinct runs with the
                // default case-sensitive comparer, so "HEIC" and "heic" would both remain.
                if (!extList.Contains("heif") || !extList.Contains("heic"))
                {
                    var extFinal = extList
                        .Concat(["heic", "heif"])
                        .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                        .Distinct()
                        .Join();
                    rs.ImageFileExtensions = extFinal;
                }
            }
        }

        if (sv < new Version("5.0.1"))
        {
            var avs = s.AudioVisualSettings;

            // Rates above 3.001 are dropped, e.g. [1.5, 2, 4] becomes [1.5, 2]; the same variable
            // is reused for the reverse rates.
            if (DataValue.TryDeserializeEach(avs?.FastForwardRates, out IReadOnlyArray<float>? rates))
                avs!.FastForwardRates = DataValue.Serialize(rates.Where(d => d <= 3.001f));

            if (DataValue.TryDeserializeEach(avs?.FastReverseRates, out rates))
                avs!.FastReverseRates = DataValue.Serialize(rates.Where(d => d <= 3.001f));
        }

        if (sv < new Version("5.0.2"))
        {
            // Informs app that historical encoder settings shall not be restored.
            // Val would always be null prior to this version.
            var avs = s.AudioVisualSettings;
            if (avs != null)
                avs.Encoder = null;
        }

        if (sv < new Version("5.0.3"))
        {
            // Files older than 5.0.2 already had Encoder set to null above, so only files stored
            // at 5.0.2 reach the profile reset.
            var encs = s.AudioVisualSettings?.Encoder;

            // Informs app that historical encoder settings shall not be restored.
            // Val would always be null prior to this version.
            if (encs != null)
            {
                encs.Profiles = null;
                encs.SelectedProfile = null;
            }
        }
    }
}
