/*
 * Pairs waveform settings with a media context, and owners release it asynchronously through
 * DisposeAsync.
 */
using OblaRo.Settings;
using System;

namespace OblaRo.Media
{
    public interface IWaveformProvider : IAsyncDisposable
    {
        WaveformSettings WaveformSettings { get; }

        IMediaContext MediaContext { get; }
    }
}
