using System.Collections.Concurrent;
using System.Globalization;
using OblaRo.Threading;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// The second pass of an alignment: each run of transcript words the first pass did not find in
/// the audio is decoded again, alone, over the audio between the words found around it, with a
/// grammar of just those words.
/// </summary>
public sealed class MultipassRealigner
{
    /// <summary>Runs with less audio than this (in bytes of 16-bit samples) are left as they are.</summary>
    private const int MinimumAudioBytes = 4000;

    private readonly IKaldiWorkerQueue _queue;
    private readonly IGentleResources _resources;
    private readonly ILineSink? _gentleLog;
    private readonly ILineSink? _kaldiLog;
    private readonly ISyncChunkCheckpoints? _checkpoints;

    public MultipassRealigner(IKaldiWorkerQueue queue, IGentleResources resources, ILineSink? gentleLog,
        ILineSink? kaldiLog, ISyncChunkCheckpoints? checkpoints = null)
    {
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _gentleLog = gentleLog;
        _kaldiLog = kaldiLog;
        _checkpoints = checkpoints;
    }

    /// <summary>
    /// The words with every run that could be decoded again replaced by its new alignment, in
    /// transcript order.
    /// </summary>
    public List<TranscribedWord> Realign(string wavPath, List<TranscribedWord> words, Metasentence metasentence,
        string tempFolderPath, IExecutionStatus status)
    {
        using var wav = new WavReader(wavPath);
        if (!wav.IsPcm16Mono)
            throw new InvalidDataException("WAV must be 16-bit PCM mono.");

        var runs = FindRuns(words, wav.DurationSeconds);
        var identity = runs.Count.ToString(CultureInfo.InvariantCulture);
        var realigned = new ConcurrentDictionary<int, List<TranscribedWord>>();
        var pending = new List<int>();
        for (int i = 0; i < runs.Count; i++)
        {
            if (_checkpoints is not null && _checkpoints.TryRead(i, identity, out var checkpoint))
                realigned[i] = checkpoint.Words;
            else
                pending.Add(i);
        }

        _gentleLog?.AppendLine($"[aligner] realigner - realigning {pending.Count} of {runs.Count} unaligned runs.");

        KaldiChunkRunner.Run(pending, _queue, (index, worker) =>
        {
            var run = runs[index];
            var result = RealignRun(wavPath, run, words, metasentence, tempFolderPath, worker);
            _checkpoints?.Write(index, identity, new SyncChunkCheckpoint { Start = run.Begin, Words = result });
            realigned[index] = result;
        }, "realigner", _gentleLog, status);

        var output = new List<TranscribedWord>(words.Count);
        int next = 0;
        for (int i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            output.AddRange(words.Skip(next).Take(run.First - next));
            var replacement = realigned.TryGetValue(i, out var found) && found.Count > 0
                ? found
                : words.GetRange(run.First, run.Count);
            output.AddRange(replacement);
            next = run.First + run.Count;
        }

        output.AddRange(words.Skip(next));
        status.PercentComplete = 1f;
        return output;
    }

    /// <summary>
    /// The runs of words not found in the audio, each with the audio between the found words
    /// around it (the start or end of the audio where there is none).
    /// </summary>
    private static List<Run> FindRuns(List<TranscribedWord> words, double duration)
    {
        var runs = new List<Run>();
        int i = 0;
        while (i < words.Count)
        {
            if (!words[i].NotFoundInAudio || words[i].StartOffset is null)
            {
                i++;
                continue;
            }

            int first = i;
            while (i < words.Count && words[i].NotFoundInAudio && words[i].StartOffset is not null)
                i++;

            double begin = 0;
            for (int b = first - 1; b >= 0; b--)
                if (words[b].Success && words[b].TranscriptTimeRange is { } before)
                {
                    begin = before.End.TotalSeconds;
                    break;
                }

            double end = duration;
            for (int a = i; a < words.Count; a++)
                if (words[a].Success && words[a].TranscriptTimeRange is { } after)
                {
                    end = after.Begin.TotalSeconds;
                    break;
                }

            if (end > begin)
                runs.Add(new Run(first, i - first, begin, end));
        }

        return runs;
    }

    private List<TranscribedWord> RealignRun(string wavPath, Run run, List<TranscribedWord> words,
        Metasentence metasentence, string tempFolderPath, IKaldiWorker worker)
    {
        int textBegin = words[run.First].StartOffset!.Value;
        int textEnd = words[run.First + run.Count - 1].EndOffset ?? metasentence.Text.Length;
        var part = new Metasentence(metasentence.Text[textBegin..textEnd], _resources.Lexicon);

        byte[] pcm;
        using (var wav = new WavReader(wavPath))
        {
            int startFrame = (int)Math.Round(run.Begin * wav.SampleRate);
            int frameCount = (int)Math.Round((run.End - run.Begin) * wav.SampleRate);
            pcm = wav.ReadFrames(startFrame, frameCount);
        }

        if (pcm.Length < MinimumAudioBytes || part.GetKaldiSequence().Count == 0)
            return [];

        var graph = LanguageModel.MakeBigramLanguageModel(part.GetKaldiSequence(), _resources, tempFolderPath);
        worker.HclgReset(graph);
        var decoded = worker.PushChunk(pcm) ? worker.GetFinal(includeScore: true) : [];
        _kaldiLog?.AppendLine($"[realigner] {run.Count} words over {run.Begin:0.###}-{run.End:0.###} s: {decoded.Count} decoded.");

        foreach (var word in decoded)
            word.Shift(TimeSpan.FromSeconds(run.Begin));

        return DiffAlign.Align(decoded, part).Select(w => w.Shift(offset: textBegin)).ToList();
    }

    /// <param name="First">Index of the run's first word.</param>
    /// <param name="Count">Number of words in the run.</param>
    /// <param name="Begin">Start of its audio, in seconds.</param>
    /// <param name="End">End of its audio, in seconds.</param>
    private sealed record Run(int First, int Count, double Begin, double End);
}
