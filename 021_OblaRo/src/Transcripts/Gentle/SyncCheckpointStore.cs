/*
 * Saves intermediate alignment results as JSON files in one folder per source so that a later run
 * can resume: a manifest holding flags, the HCLG file name, the settings and pause info, plus
 * per-stage word lists and per-chunk results. OpenOrCreate reads any existing manifest and adopts
 * it only when the versions and fingerprint match and the files it claims are consistent;
 * otherwise it wipes the folder and writes a fresh manifest. Each setter changes the in-memory
 * manifest and rewrites the whole file through WriteJsonAtomic. If a write keeps failing, the
 * shared _disabled flag is set, after which readers report nothing and writers return at once.
 * ChunkCheckpoints uses the same flag and writer, while TryPeek, SweepExpired and Delete work on
 * folders without opening a store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using OblaRo.Settings;
using OblaRo.Utils;
using OblaRo.ViewModels;

namespace OblaRo.Transcripts.Gentle
{
	using JsonSerializer = System.Text.Json.JsonSerializer;
    /// <summary>
    /// <see cref="ISyncCheckpointStore"/> implementation that persists sync results to a folder on
    /// disk, so work is not lost when the app is interrupted and can be resumed on a later run.
    /// <para>
    /// The folder is keyed by a <see cref="ComputeFingerprint">fingerprint</see> of the source
    /// (which segments, their barcode ids and time ranges) and every aligner setting that affects
    /// the resulting alignment. Should there have been a content or settings change, the store
    /// does not adopt the old checkpoints: they are replaced with fresh ones.
    /// </para>
    /// <para>
    /// <b>Robustness.</b> Checkpointing is best-effort. Every write is atomic (write to a
    /// temporary file, then move it) and retried a few times; a write that keeps failing disables
    /// further checkpointing for the rest of the run (turning the store into a safe no-op) rather
    /// than failing the sync.
    /// </para>
    /// </summary>
    public sealed class SyncCheckpointStore : ISyncCheckpointStore
    {
        /// <summary>The on-disk format version of the checkpoint folder.</summary>
        public const int FormatVersion = 1;
        /// <summary>
        /// Compared ordinally by IsAdoptable and TryPeek and hashed into every fingerprint, so
        /// changing this value makes every existing checkpoint folder non-adoptable.
        /// </summary>
        public const string AlignerVersion = "2";

        private const string ManifestFilename = "manifest.json";
        private const string AudioFilename = "audio.wav";
        private const string FstFolderName = "fst";
        private const string ChunksFolderName = "chunks";
        /// <summary>
        /// Total number of tries, counting the first. Attempt n sleeps 25 ms × n, so a write that
        /// fails all eight tries waits 25+50+…+175 = 700 ms before the store disables itself.
        /// </summary>
        private const int WriteAttempts = 8;

        /// <summary>
        /// Null properties are left out of the JSON and read back as null. This is why an absent
        /// phone list or time range round-trips as null.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>How long checkpoint folders are kept before they are swept by default.</summary>
        public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(30);

        private static readonly TimeSpan WriteRetryDelay = TimeSpan.FromMilliseconds(25);

        private readonly ILineSink? _log;
        /// <summary>
        /// Once set, nothing in this class clears it. WriteJsonAtomic (through Disable) and
        /// Complete set it, and every read and write here and in ChunkCheckpoints checks it first.
        /// </summary>
        private volatile bool _disabled;

        /// <summary>
        /// Replaced by Initialize, either with the adopted manifest or a fresh one. After that the
        /// setters mutate it in place and SaveManifest writes all of it each time.
        /// </summary>
        private Manifest _manifest = new();

        /// <summary>
        /// Private so the only way in is OpenOrCreate, which guarantees Initialize has run and the
        /// folder layout exists before any other member is used.
        /// </summary>
        private SyncCheckpointStore(string folderPath, ILineSink? log)
        {
            FolderPath = folderPath;
            _log = log;
        }

        /// <summary>
        /// Opens the checkpoint folder at <paramref name="folderPath"/> for the given
        /// <paramref name="fingerprint"/>, adopting any compatible persisted state; otherwise the
        /// folder is (re)initialised.
        /// </summary>
        public static SyncCheckpointStore OpenOrCreate(string folderPath, string fingerprint,
            ILineSink? log = null)
        {
            SyncCheckpointStore store = new(folderPath, log);
            store.Initialize(fingerprint);
            return store;
        }

        /// <summary>
        /// Computes a stable fingerprint of the sync source (which segments, their barcode ids
        /// and time ranges) together with all aligner settings that can affect the resulting
        /// alignment. The asset content is not hashed: the media is identified by its file name
        /// and length.
        /// </summary>
        public static string ComputeFingerprint(TranscriptionSource source, IForcedAlignerSettings settings)
        {
            // Each setting and range is written as a tagged, pipe-delimited field, and the whole
            // string is hashed at the end. Any setting or range change therefore yields a
            // different fingerprint.
            StringBuilder builder = new(1024);
            builder.Append("fmt:").Append(FormatVersion).Append('|')
                .Append("aligner:").Append(AlignerVersion).Append('|')
                .Append("rate:").Append(settings.AudioSampleRate).Append('|')
                .Append("mfcc:").Append(settings.MfccCount).Append('|')
                .Append("splice:").Append(settings.SpliceLeftRight).Append('|')
                .Append("ivector:").Append(settings.IvectorPeriod).Append('|')
                .Append("gselect:").Append(settings.GselectCount).Append('|')
                .Append("beam:").Append(settings.SearchBeamWidth).Append('|')
                .Append("lattice:").Append(settings.LatticeRetentionBeamWidth).Append('|')
                .Append("active:").Append(settings.MaxActivePathCount).Append('|')
                .Append("range:").Append(source.SyncPageLineRange).Append('|')
                .Append(source.SyncTranscriptTimeRange.Begin.Ticks)
                .Append('-').Append(source.SyncTranscriptTimeRange.End.Ticks).Append('|');

            // Each segment contributes its barcode id, time range, duration and, when found, its
            // media file name and size. Adding, removing or reordering segments changes the hash.
            foreach (var segment in source.AllSegments)
            {
                // A segment without an item or limit is written as -1 so it still occupies a
                // field.
                builder.Append("seg:")
                    .Append(segment.Item?.Limit?.SegmentBarcodeId ?? -1).Append(',');

                TimeRange? timeRange = segment.Item?.TimeRange;
                // A segment without a time range writes 0 for both ends.
                builder.Append(timeRange.HasValue ? timeRange.Value.Begin.Ticks : 0L).Append(',')
                    .Append(timeRange.HasValue ? timeRange.Value.End.Ticks : 0L).Append(',')
                    .Append(segment.Duration.Ticks).Append(',');

                // Only the media file's name and byte length identify it. Replacing a file with a
                // same-named one of equal length leaves the fingerprint unchanged.
                if (segment.Item != null
                    && segment.Item.TryFindExistingMediaPath(out string mediaPath)
                    && !string.IsNullOrEmpty(mediaPath))
                {
                    builder.Append(Path.GetFileName(mediaPath)).Append(',');
                    // If the length cannot be read, the name and its trailing comma are still
                    // appended. The fingerprint then differs from a run where the length was
                    // readable, so that run's checkpoints are not adopted.
                    try
                    {
                        builder.Append(new FileInfo(mediaPath).Length);
                    }
                    catch (IOException)
                    {
                    }
                }

                builder.Append('|');
            }

            // Appended last, so any edit to the alignable text also invalidates checkpoints.
            builder.Append("text:").Append(source.GetAlignableText());

            // Returns the hash as a hexadecimal string, which is what the manifest stores and
            // IsAdoptable compares ordinally.
            return Convert.ToHexString(CryptoHelper.Hash_SHA256(builder.ToString()));
        }

        /// <summary>The checkpoint folder.</summary>
        public string FolderPath { get; }

        /// <summary>The fingerprint of the source this store is for.</summary>
        public string Fingerprint => _manifest.Fingerprint ?? string.Empty;

        /// <summary>The path of the audio track checkpoint.</summary>
        public string AudioPath => Path.Combine(FolderPath, AudioFilename);

        /// <summary>The folder holding the FST files.</summary>
        public string FstFolderPath => Path.Combine(FolderPath, FstFolderName);

        /// <inheritdoc />
        public bool IsAudioSaved => !_disabled && _manifest.IsAudioSaved;

        /// <inheritdoc />
        public void MarkAudioSaved()
        {
            // A disabled store ignores the call, so the manifest on disk keeps its last
            // successfully written state.
            if (_disabled)
            {
                return;
            }

            _manifest.IsAudioSaved = true;
            SaveManifest();
        }

        /// <inheritdoc />
        public void SetAlignerSettings(string serializedSettings)
        {
            if (_disabled)
            {
                return;
            }

            // Stored as an opaque string and handed back through TryPeek. This class never parses
            // it.
            _manifest.AlignerSettings = serializedSettings;
            SaveManifest();
        }

        /// <inheritdoc />
        public void SetPauseInfo(float percentComplete, string machineName, DateTime pausedOnUtc)
        {
            if (_disabled)
            {
                return;
            }

            // All three pause values are written together in one manifest save.
            _manifest.PausedPercentComplete = percentComplete;
            _manifest.PausedMachineName = machineName;
            _manifest.PausedOnUtc = pausedOnUtc;
            SaveManifest();
        }

        /// <inheritdoc />
        public bool TryGetHclgPath(out string hclgPath)
        {
            hclgPath = string.Empty;
            string? fileName;
            // The manifest keeps only a file name, which is resolved under FstFolderPath. A null
            // or empty name means nothing was recorded.
            if (_disabled || (fileName = _manifest.HclgFileName) is not { Length: > 0 })
            {
                return false;
            }

            string candidate = Path.Combine(FstFolderPath, fileName);
            // The recorded name is ignored if the file has since disappeared, so callers rebuild
            // the graph.
            if (!File.Exists(candidate))
            {
                return false;
            }

            hclgPath = candidate;
            return true;
        }

        /// <inheritdoc />
        public void SetHclgPath(string hclgPath)
        {
            if (_disabled)
            {
                return;
            }

            // Only the file name is kept, so the graph must live in FstFolderPath for
            // TryGetHclgPath to find it later.
            _manifest.HclgFileName = Path.GetFileName(hclgPath);
            SaveManifest();
        }

        /// <inheritdoc />
        public bool TryReadStageWords(SyncCheckpointStage stage, out List<TranscribedWord> words,
            out double durationSeconds)
        {
            // The out values are set before any early return, so callers get an empty list and
            // zero on failure.
            words = new List<TranscribedWord>();
            durationSeconds = 0d;
            if (_disabled)
            {
                return false;
            }

            string path = GetStageWordsPath(stage);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                using FileStream stream = File.OpenRead(path);
                StageWordsDto? dto = JsonSerializer.Deserialize<StageWordsDto>(stream, JsonOptions);
                // A file without a word list is reported as missing but left on disk.
                // WriteStageWords overwrites it later.
                if (dto?.Words == null)
                {
                    return false;
                }

                words = dto.Words.Select(FromDto).ToList();
                durationSeconds = dto.Duration;
                return true;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // An unreadable or corrupt file is deleted so the next run recomputes the stage
                // instead of failing on it again.
                TryDeleteFile(path);
                return false;
            }
        }

        /// <inheritdoc />
        public void WriteStageWords(SyncCheckpointStage stage, IReadOnlyList<TranscribedWord> words,
            double durationSeconds)
        {
            if (_disabled)
            {
                return;
            }

            StageWordsDto dto = new()
            {
                Duration = durationSeconds,
                Words = words.Select(ToDto).ToList()
            };
            // Transcribe goes to decoded-words.json and every other stage to realigned-words.json.
            // The file is replaced whole.
            WriteJsonAtomic(GetStageWordsPath(stage), dto);
        }

        /// <inheritdoc />
        public ISyncChunkCheckpoints GetChunkCheckpoints(SyncCheckpointStage stage)
        {
            // A new, uncached wrapper on each call. It holds no state beyond the folder path, so
            // creating several for one stage is harmless.
            return new ChunkCheckpoints(this, GetChunkFolderPath(stage));
        }

        /// <inheritdoc />
        public void Complete()
        {
            // Disabled before the delete so that any later read or write on this store is a no-op
            // rather than recreating files in the removed folder.
            _disabled = true;
            try
            {
                if (Directory.Exists(FolderPath))
                {
                    Directory.Delete(FolderPath, true);
                }

                _log?.AppendLine("[checkpoint] sync complete; checkpoints removed.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Failure to delete is only logged. The folder stays and can be removed later by
                // SweepExpired or Delete.
                _log?.AppendLine("[checkpoint] failed to remove checkpoint folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the manifest of the checkpoint folder at <paramref name="folderPath"/> without
        /// opening it, if it is of the current format and aligner version.
        /// </summary>
        public static bool TryPeek(string folderPath, [NotNullWhen(true)] out SyncCheckpointPeek? peek)
        {
            // The fingerprint is not checked here. It is returned in the peek so the caller can
            // compare it with the current source.
            peek = null;
            string manifestPath = Path.Combine(folderPath, ManifestFilename);
            if (!File.Exists(manifestPath))
            {
                return false;
            }

            try
            {
                using FileStream stream = File.OpenRead(manifestPath);
                Manifest? manifest = JsonSerializer.Deserialize<Manifest>(stream, JsonOptions);
                // Only the format and aligner versions gate the result. A manifest from another
                // format is treated like a missing one.
                if (manifest == null || manifest.FormatVersion != FormatVersion
                    || !string.Equals(manifest.AlignerVersion, AlignerVersion, StringComparison.Ordinal))
                {
                    return false;
                }

                peek = new SyncCheckpointPeek
                {
                    Fingerprint = manifest.Fingerprint,
                    AlignerSettings = manifest.AlignerSettings,
                    PausedPercentComplete = manifest.PausedPercentComplete,
                    PausedMachineName = manifest.PausedMachineName,
                    PausedOnUtc = manifest.PausedOnUtc
                };
                return true;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the checkpoint folders under <paramref name="rootFolderPath"/> that have not been
        /// written to within <paramref name="retention"/>, along with stale queue files and empty
        /// parent folders. Returns the number of checkpoint folders deleted.
        /// </summary>
        public static int SweepExpired(string rootFolderPath, TimeSpan retention)
        {
            if (!Directory.Exists(rootFolderPath))
            {
                return 0;
            }

            int deleted = 0;
            // Expects a two-level layout: root, then parent folders, then checkpoint folders. With
            // the default 30-day retention, a folder whose newest file is 31 days old is deleted,
            // and one touched yesterday is kept.
            DateTime cutoff = DateTime.UtcNow - retention;
            foreach (string parentPath in Directory.EnumerateDirectories(rootFolderPath))
            {
                foreach (string folderPath in Directory.EnumerateDirectories(parentPath))
                {
                    try
                    {
                        DirectoryInfo directory = new(folderPath);
                        // Takes the newest time among all nested files and the folder itself. The
                        // appended folder time keeps the sequence non-empty, so Max cannot throw
                        // on an empty folder.
                        DateTime lastWrite = directory.EnumerateFiles("*", SearchOption.AllDirectories)
                            .Select(f => f.LastWriteTimeUtc)
                            .Append(directory.LastWriteTimeUtc)
                            .Max();
                        if (lastWrite < cutoff)
                        {
                            Directory.Delete(folderPath, true);
                            deleted++;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                try
                {
                    string queuePath = Path.Combine(parentPath, "queue.json");
                    // Each parent may hold a queue.json. It is removed under the same cutoff,
                    // independently of its sibling folders.
                    if (File.Exists(queuePath) && File.GetLastWriteTimeUtc(queuePath) < cutoff)
                    {
                        File.Delete(queuePath);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }

                try
                {
                    DirectoryInfo parent = new(parentPath);
                    // A parent is removed only when both its own timestamp is older than the
                    // cutoff and it has no remaining entries.
                    if (parent.LastWriteTimeUtc < cutoff && !parent.EnumerateFileSystemInfos().Any())
                    {
                        parent.Delete();
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            return deleted;
        }

        /// <summary>Deletes the checkpoint folder at <paramref name="folderPath"/>, if possible.</summary>
        public static void Delete(string folderPath)
        {
            // Best-effort: I/O and access failures are swallowed and the folder may remain.
            try
            {
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        private void Initialize(string fingerprint)
        {
            bool adopted = false;
            string manifestPath = Path.Combine(FolderPath, ManifestFilename);
            // Any read or parse failure leaves adopted false, so a damaged manifest leads to a
            // clean restart rather than an error.
            if (File.Exists(manifestPath))
            {
                try
                {
                    using FileStream stream = File.OpenRead(manifestPath);
                    Manifest? manifest = JsonSerializer.Deserialize<Manifest>(stream, JsonOptions);
                    if (manifest != null && IsAdoptable(manifest, fingerprint))
                    {
                        _manifest = manifest;
                        adopted = true;
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                }
            }

            if (adopted)
            {
                _log?.AppendLine("[checkpoint] found checkpoints from an earlier run in '" + FolderPath + "'.");
                // The adopted folder may lack subfolders, so they are recreated before chunk or
                // FST files are written into them.
                EnsureFolders();
                return;
            }

            // Everything from a non-matching run is removed, including stale chunks, words, audio
            // and FST files, so no leftover file can be mistaken for current work.
            if (Directory.Exists(FolderPath))
            {
                Directory.Delete(FolderPath, true);
            }

            EnsureFolders();
            _manifest = new Manifest
            {
                FormatVersion = FormatVersion,
                AlignerVersion = AlignerVersion,
                Fingerprint = fingerprint
            };
            // The new manifest is written immediately, so an interrupted run still leaves an
            // adoptable folder with this fingerprint.
            SaveManifest();
            _log?.AppendLine("[checkpoint] checkpointing to '" + FolderPath + "'.");
        }

        private bool IsAdoptable(Manifest manifest, string fingerprint)
        {
            if (manifest.FormatVersion != FormatVersion
                || !string.Equals(manifest.AlignerVersion, AlignerVersion, StringComparison.Ordinal)
                || !string.Equals(manifest.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                return false;
            }

            // The manifest flags the audio as saved, but the file is gone, so the folder cannot be
            // trusted.
            if (manifest.IsAudioSaved && !File.Exists(AudioPath))
            {
                return false;
            }

            // Decoded words exist although the audio was never marked saved. The files are out of
            // step with the manifest, so the whole folder is rejected.
            if (!manifest.IsAudioSaved && File.Exists(GetStageWordsPath(SyncCheckpointStage.Transcribe)))
            {
                return false;
            }

            return true;
        }

        private void EnsureFolders()
        {
            // CreateDirectory is a no-op for existing folders and creates the intermediate chunks
            // folder for the two stage paths.
            Directory.CreateDirectory(FolderPath);
            Directory.CreateDirectory(FstFolderPath);
            Directory.CreateDirectory(GetChunkFolderPath(SyncCheckpointStage.Transcribe));
            Directory.CreateDirectory(GetChunkFolderPath(SyncCheckpointStage.Realign));
        }

        private string GetStageWordsPath(SyncCheckpointStage stage)
        {
            return Path.Combine(FolderPath,
                stage == SyncCheckpointStage.Transcribe ? "decoded-words.json" : "realigned-words.json");
        }

        private string GetChunkFolderPath(SyncCheckpointStage stage)
        {
            // Gives chunks/transcribe for Transcribe and chunks/realign for every other stage,
            // matching the folders EnsureFolders creates.
            return Path.Combine(FolderPath, ChunksFolderName,
                stage == SyncCheckpointStage.Transcribe ? "transcribe" : "realign");
        }

        private void SaveManifest()
        {
            WriteJsonAtomic(Path.Combine(FolderPath, ManifestFilename), _manifest);
        }

        private void WriteJsonAtomic<T>(string path, T value)
        {
            // The temp file sits next to the target, so the move is a rename within one folder. A
            // reader sees either the old file or the complete new one, never a partial write.
            string tempPath = path + ".tmp";
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (FileStream stream = File.Create(tempPath))
                    {
                        JsonSerializer.Serialize(stream, value, JsonOptions);
                    }

                    // The overwrite flag replaces the previous version in one step.
                    File.Move(tempPath, path, true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // After the last attempt the error is not rethrown. The store disables itself
                    // and the caller carries on without checkpoints.
                    if (attempt >= WriteAttempts)
                    {
                        Disable(ex);
                        return;
                    }

                    // The delay grows linearly: 25 ms after the first failure, 50 ms after the
                    // second, and so on.
                    Thread.Sleep(WriteRetryDelay * attempt);
                }
            }
        }

        private void Disable(Exception ex)
        {
            // Guards the log line so only the first failure is reported.
            if (_disabled)
            {
                return;
            }

            _disabled = true;
            _log?.AppendLine("[checkpoint] disabled after I/O error: " + ex.Message);
        }

        private static void TryDeleteFile(string path)
        {
            // Swallows every exception. It is used only after a read has already failed, where a
            // leftover file is harmless.
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        private static WordDto ToDto(TranscribedWord word)
        {
            TimeRange? timeRange = word.TranscriptTimeRange;
            List<TranscribedPhone>? phones = word.Phones;
            return new WordDto
            {
                MatchLevel = (int)word.MatchLevel,
                StartOffset = word.StartOffset,
                EndOffset = word.EndOffset,
                TranscriptText = word.TranscriptText,
                DecodedText = word.DecodedText,
                BeginTicks = timeRange.HasValue ? timeRange.Value.Begin.Ticks : null,
                EndTicks = timeRange.HasValue ? timeRange.Value.End.Ticks : null,
                ConfidenceScore = word.ConfidenceScore,
                Phones = phones != null && phones.Count > 0
                    ? phones.Select(p => new PhoneDto { Phone = p.Phone, Duration = p.Duration }).ToList()
                    : null
            };
        }

        private static TranscribedWord FromDto(WordDto dto)
        {
            List<TranscribedPhone>? phones = dto.Phones?
                .Select(p => new TranscribedPhone { Phone = p.Phone, Duration = p.Duration })
                .ToList();

            // A range is rebuilt only when both ends are present. A file with just one end yields
            // no range.
            TimeRange? timeRange = dto.BeginTicks.HasValue && dto.EndTicks.HasValue
                ? new TimeRange(TimeSpan.FromTicks(dto.BeginTicks.Value), TimeSpan.FromTicks(dto.EndTicks.Value))
                : null;

            return new TranscribedWord((TranscriptionMatchLevel)dto.MatchLevel, dto.StartOffset, dto.EndOffset,
                dto.TranscriptText, dto.DecodedText, phones, timeRange, dto.ConfidenceScore);
        }

        /// <summary>
        /// Per-stage view over numbered chunk files. It uses the owning store's disabled flag and
        /// atomic writer, so a write failure here also disables the whole store.
        /// </summary>
        private sealed class ChunkCheckpoints : ISyncChunkCheckpoints
        {
            private readonly SyncCheckpointStore _store;
            private readonly string _folderPath;

            public ChunkCheckpoints(SyncCheckpointStore store, string folderPath)
            {
                _store = store;
                _folderPath = folderPath;
            }

            public bool TryRead(int index, string identity, out SyncChunkCheckpoint checkpoint)
            {
                // A default checkpoint is assigned up front so that every false return still gives
                // a value.
                checkpoint = new SyncChunkCheckpoint();
                if (_store._disabled)
                {
                    return false;
                }

                string path = GetPath(index);
                if (!File.Exists(path))
                {
                    return false;
                }

                try
                {
                    using FileStream stream = File.OpenRead(path);
                    ChunkDto? dto = JsonSerializer.Deserialize<ChunkDto>(stream, JsonOptions);
                    // The identity must match exactly, so a chunk whose inputs changed is reported
                    // missing. Its file is kept and overwritten by the next Write at that index.
                    if (dto == null || !string.Equals(dto.Identity, identity, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    checkpoint = new SyncChunkCheckpoint
                    {
                        Start = dto.Start,
                        Skipped = dto.Skipped,
                        Words = dto.Words?.Select(FromDto).ToList() ?? new List<TranscribedWord>()
                    };
                    return true;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // A corrupt chunk file is deleted so it is recomputed rather than failing
                    // again.
                    TryDeleteFile(path);
                    return false;
                }
            }

            public void Write(int index, string identity, SyncChunkCheckpoint checkpoint)
            {
                if (_store._disabled)
                {
                    return;
                }

                ChunkDto dto = new()
                {
                    Identity = identity,
                    Start = checkpoint.Start,
                    Skipped = checkpoint.Skipped,
                    Words = checkpoint.Words.Count > 0 ? checkpoint.Words.Select(ToDto).ToList() : null
                };
                _store.WriteJsonAtomic(GetPath(index), dto);
            }

            private string GetPath(int index)
            {
                // Zero-padded to five digits. For example, index 42 maps to chunk-00042.json,
                // which keeps the files in index order when listed by name.
                return Path.Combine(_folderPath,
                    "chunk-" + index.ToString("D5", CultureInfo.InvariantCulture) + ".json");
            }
        }

        /// <summary>
        /// Serialized with default property names. Renaming a property makes older manifests read
        /// it as its default, for example FormatVersion 0, which is then not adopted.
        /// </summary>
        private sealed class Manifest
        {
            public int FormatVersion { get; set; }
            public string? AlignerVersion { get; set; }
            public string? Fingerprint { get; set; }
            public bool IsAudioSaved { get; set; }
            public string? HclgFileName { get; set; }
            public string? AlignerSettings { get; set; }
            /// <summary>Percent of work complete at the last pause (null if never paused).</summary>
            public float? PausedPercentComplete { get; set; }
            /// <summary>The machine that paused (null if never paused).</summary>
            public string? PausedMachineName { get; set; }
            /// <summary>UTC time of the last pause (null if never paused).</summary>
            public DateTime? PausedOnUtc { get; set; }
            public Manifest()
            {
            }
        }

        private sealed class StageWordsDto
        {
            public double Duration { get; set; }
            public List<WordDto>? Words { get; set; }
            public StageWordsDto()
            {
            }
        }

        private sealed class ChunkDto
        {
            public string? Identity { get; set; }
            public double Start { get; set; }
            public bool Skipped { get; set; }
            public List<WordDto>? Words { get; set; }
            public ChunkDto()
            {
            }
        }

        private sealed class WordDto
        {
            /// <summary>
            /// One- and two-letter JSON names keep files with many words small. Changing any of
            /// them breaks reading checkpoints already on disk.
            /// </summary>
            [JsonPropertyName("m")] public int MatchLevel { get; set; }
            [JsonPropertyName("so")] public int? StartOffset { get; set; }
            [JsonPropertyName("eo")] public int? EndOffset { get; set; }
            [JsonPropertyName("t")] public string? TranscriptText { get; set; }
            [JsonPropertyName("d")] public string? DecodedText { get; set; }
            [JsonPropertyName("b")] public long? BeginTicks { get; set; }
            [JsonPropertyName("e")] public long? EndTicks { get; set; }
            [JsonPropertyName("c")] public float? ConfidenceScore { get; set; }
            [JsonPropertyName("p")] public List<PhoneDto>? Phones { get; set; }
            public WordDto()
            {
            }
        }

        private sealed class PhoneDto
        {
            [JsonPropertyName("f")] public string? Phone { get; set; }
            [JsonPropertyName("d")] public double? Duration { get; set; }
            public PhoneDto()
            {
            }
        }
    }
}
