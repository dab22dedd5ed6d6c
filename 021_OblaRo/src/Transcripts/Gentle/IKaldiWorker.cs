/*
 * Disposable process-backed worker: push byte chunks, read final words, reset graph or state, and
 * check error or exit status.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.Transcripts.Gentle;

public interface IKaldiWorker : IDisposable
{
    int ProcessId { get; }
    bool HasError { get; }
    string Error { get; }
    bool HasExited { get; }

    bool PushChunk(ReadOnlySpan<byte> buffer);
    void HclgReset(string hclgPath);
    List<TranscribedWord> GetFinal(bool includeScore = false);
    void Reset();
    void Stop();
}
