/*
 * Splits a 16-bit PCM mono WAV into overlapping fixed-length chunks and hands the chunks still
 * pending to KaldiChunkRunner.Run, which decodes them with workers from the Kaldi queue. When
 * checkpoints are present, each chunk's result is restored from them or written to them. It then
 * stitches the per-chunk words into one timeline: it sorts chunks by start, shifts their words to
 * absolute time, trims words inside the overlaps, sorts all words and drops adjacent corresponding
 * duplicates. It returns the words with the audio duration.
 */
using OblaRo.Threading;
using System.Collections.Concurrent;

namespace OblaRo.Transcripts.Gentle;


public sealed class MultithreadedTranscriber
{
    private readonly double _chunkLenSeconds;
    private readonly double _overlapSeconds;
    private readonly IKaldiWorkerQueue _kaldiQueue;
    private readonly ILineSink? _gentleLogger;
    private readonly ISyncChunkCheckpoints? _checkpoints;

    public MultithreadedTranscriber(
        IKaldiWorkerQueue kaldiQueue, 
        double chunkLenSeconds = 20.0, 
        double overlapSeconds = 2.0,
        ILineSink? gentleLogger = null,
        ISyncChunkCheckpoints? checkpoints = null)
    {
        // The rule that the overlap must be shorter than the chunk length is checked only in
        // Transcribe, through the step.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkLenSeconds);
        ArgumentOutOfRangeException.ThrowIfNegative(overlapSeconds);
        _kaldiQueue = kaldiQueue ?? throw new ArgumentNullException(nameof(kaldiQueue));
        _chunkLenSeconds = chunkLenSeconds;
        _overlapSeconds = overlapSeconds;
        _gentleLogger = gentleLogger;
        _checkpoints = checkpoints;
    }

    /// <summary>
    /// Recognises a 16-bit PCM mono .wav file. With checkpoints, already-decoded chunks are restored
    /// and skipped, so resuming only finishes the chunks that hadn't completed.
    /// </summary>
    public (List<TranscribedWord>, double) Transcribe(string wavPath, IExecutionStatus status)
    {
        if (string.IsNullOrWhiteSpace(wavPath))
            throw new ArgumentNullException(nameof(wavPath));

        string? chunkIdentity = null;
        using var wav = new WavReader(wavPath);
        if (!wav.IsPcm16Mono)
            throw new InvalidDataException("WAV must be 16-bit PCM mono.");

        double duration = wav.DurationSeconds;
        // Distance between chunk starts; the defaults of 20 and 2 give 18, so chunk k covers 18k
        // to 18k+20 seconds.
        double step = _chunkLenSeconds - _overlapSeconds;
        if (step <= 0)
            throw new InvalidOperationException("chunkLenSeconds must be greater than overlapSeconds.");

        // For example, 40 s / 18 = 2.22 rounds up to 3 chunks starting at 0, 18 and 36, and the
        // last one is read short; zero duration yields no chunks.
        int numChunks = (int)Math.Ceiling(duration / step);
        numChunks = Math.Max(numChunks, 0);

        var chunks = new ConcurrentBag<ChunkResult>();

        int numThreads = _kaldiQueue.Capacity;
        // The chunk count as invariant text is the identity passed to every checkpoint TryRead and
        // Write.
        chunkIdentity = numChunks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var pendingIndexes = Enumerable.Range(0, numChunks).ToList();

        // A checkpoint hit restores that chunk's result and drops it from the pending list before the
        // workers run.
        if (_checkpoints is not null)
        {
            pendingIndexes = new List<int>();
            for (int i = 0; i < numChunks; i++)
            {
                if (_checkpoints.TryRead(i, chunkIdentity, out var cp))
                    chunks.Add(new ChunkResult { Start = cp.Start, Words = cp.Words });
                else
                    pendingIndexes.Add(i);
            }
            if (pendingIndexes.Count < numChunks)
                _gentleLogger?.AppendLine($"[checkpoint] transcriber - restored {numChunks - pendingIndexes.Count} of {numChunks} chunks from checkpoint.");
        }

        _gentleLogger?.AppendLine($"[decoder/aligner] transcriber - transcribing {pendingIndexes.Count} chunks with {numThreads} threads.");

        // The callback may run on several workers, hence the ConcurrentBag; each result is
        // checkpointed right after its decode and before it joins the bag.
        KaldiChunkRunner.Run(pendingIndexes, _kaldiQueue, (chunkIndex, worker) =>
        {
            var result = TranscribeChunk(wavPath, chunkIndex, step, _chunkLenSeconds, worker);
            _checkpoints?.Write(chunkIndex, chunkIdentity, new SyncChunkCheckpoint { Start = result.Start, Words = result.Words });
            chunks.Add(result);
        }, "transcriber", _gentleLogger, status);

        // Bag order is arbitrary and mixes restored with fresh chunks, so chunks are ordered by
        // start time here.
        var sortedChunks = chunks.OrderBy(c => c.Start).ToList();
        var allWordsList = new List<TranscribedWord>(sortedChunks.Sum(c => c.Words.Count));
        for (int i = 0; i < sortedChunks.Count; i++)
        {
            var chunk = sortedChunks[i];
            double chunkStart = chunk.Start;
            double chunkEnd = chunkStart + _chunkLenSeconds;

            // Each word is copied with match level FoundInAudioOnly, cleared offsets and fresh
            // phone lists, then shifted by the chunk start from chunk-relative to absolute time.
            var shiftedChunkWords = chunk.Words
                .Select(w => new TranscribedWord(
                        result: TranscriptionMatchLevel.FoundInAudioOnly,
                        startOffset: null,
                        endOffset: null,
                        transcriptText: w.TranscriptText,
                        decodedText: w.DecodedText,
                        phones: w.Phones?.Select(p => new TranscribedPhone { Phone = p.Phone, Duration = p.Duration }).ToList(),
                        timeRange: w.TranscriptTimeRange,
                        confidenceScore: w.ConfidenceScore)
                    .Shift(TimeSpan.FromSeconds(chunkStart)))
                .ToList();

            // A quarter of the overlap, capped at half a second; the default 2 s overlap gives
            // 0.5.
            double halfOverlap = Math.Min(0.25 * _overlapSeconds, 0.5);

            // trim words that where wayyy off
            if (i > 0)
            {
                // Every chunk but the first always loses its first word, then keeps dropping
                // leading words until one ends after chunkStart + halfOverlap; a word with no time
                // range never stops the loop, and at least one word survives.
                while (shiftedChunkWords.Count > 1)
                {
                    shiftedChunkWords.RemoveAt(0);
                    if (shiftedChunkWords[0].TranscriptTimeRange?.End.TotalSeconds > chunkStart + halfOverlap)
                        break;
                }
            }

            if (i != sortedChunks.Count - 1)
            {
                // Every chunk but the last drops trailing words that begin at or after chunkEnd -
                // halfOverlap; with an end of 20 and 0.5, a word at 19.7 goes, while one at 19.2
                // is put back and ends the loop.
                while (shiftedChunkWords.Count > 1)
                {
                    var removedWord = shiftedChunkWords[^1];
                    shiftedChunkWords.RemoveAt(shiftedChunkWords.Count - 1);

                    if (removedWord.TranscriptTimeRange?.Begin.TotalSeconds < chunkEnd - halfOverlap)
                    {
                        shiftedChunkWords.Add(removedWord);
                        break;
                    }
                }
            }

            allWordsList.AddRange(shiftedChunkWords);
        }

        // Words without a time range sort first.
        allWordsList.Sort((a, b) =>
            (a.TranscriptTimeRange?.Begin.TotalSeconds ?? double.NegativeInfinity)
            .CompareTo(b.TranscriptTimeRange?.Begin.TotalSeconds ?? double.NegativeInfinity));

        // The sentinel gives the last real word a successor to compare with in the loop below; the
        // sentinel itself is never copied.
        allWordsList.Add(new TranscribedWord(
            result: TranscriptionMatchLevel.None,
            startOffset: null,
            endOffset: null,
            transcriptText: "__dummy__",
            decodedText: null,
            phones: null,
            timeRange: null));

        var dedupedWordsList = new List<TranscribedWord>(allWordsList.Count);
        // A word is kept only if it does not correspond to the next one, so of a run of
        // corresponding neighbours only the last survives.
        for (int i = 0; i < allWordsList.Count - 1; i++)
        {
            if (!allWordsList[i].Corresponds(allWordsList[i + 1]))
                dedupedWordsList.Add(allWordsList[i]);
        }

        status.PercentComplete = 1f;

        _gentleLogger?.AppendLine($"[decoder/aligner] transcriber - transcribed {dedupedWordsList.Count} words.");

        return (dedupedWordsList, duration);
    }

    private static ChunkResult TranscribeChunk(
        string wavPath,
        int chunkIndex,
        double step,
        double chunkLenSeconds,
        IKaldiWorker worker)
    {
        // Opens its own reader for this chunk instead of using the reader held by Transcribe.
        using var wav = new WavReader(wavPath);

        List<TranscribedWord>? words = null;

        double chunkStart = chunkIndex * step;

        // At 16000 Hz, chunk 1 with an 18 s step starts at frame 288000 and asks for 320000
        // frames.
        int startFrame = (int)Math.Round(chunkStart * wav.SampleRate);
        int numFrames = (int)Math.Round(chunkLenSeconds * wav.SampleRate);

        byte[] pcm = wav.ReadFrames(startFrame, numFrames);

        // Reads under 4000 bytes (2000 16-bit samples) are not decoded, and a rejected push also
        // gives an empty word list.
        if (pcm.Length >= 4000)
        {
            if (!worker.PushChunk(pcm))
            {
                words = new List<TranscribedWord>();
            }
            else
            {
                words = worker.GetFinal(includeScore: true);
            }
        }

        return new ChunkResult
        {
            Start = chunkStart,
            Words = words ?? new List<TranscribedWord>()
        };
    }

    /// <summary>
    /// Start is the chunk's offset in seconds, and Words are still relative to it until Transcribe
    /// shifts them.
    /// </summary>
    private sealed class ChunkResult
    {
        public double Start { get; init; }
        public List<TranscribedWord> Words { get; init; } = new();
    }
}
