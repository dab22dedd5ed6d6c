/*
 * Registers a singleton waveform peak cache that gets its peaks from an FFmpeg encoder; the
 * constructor hands the base class the media context's probe and an extraction delegate.
 */
using System;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Media
{
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IWaveformPeakCache))]
    public class PcmWaveformPeakCache : WaveformPeakCache
    {
        public PcmWaveformPeakCache(
            Func<IFFmpegAudiovisualEncoder> ffmpegFactory, 
            IMediaContext mediaContext, 
            Lazy<IOblaRoContext> oblaRoContext) : base(
                mediaContext.AudiovisualProbe,
                CreateExtraction(ffmpegFactory, oblaRoContext),
                null,
                oblaRoContext
            )
        {
        }

        private static WaveformPeakExtraction CreateExtraction(
            Func<IFFmpegAudiovisualEncoder> ffmpegFactory,
            Lazy<IOblaRoContext> oblaRoContext)
        {
            // The factory runs only on the first extraction, and every later call reuses that one
            // encoder, since Lazy defaults to thread-safe single creation.
            Lazy<IFFmpegAudiovisualEncoder> encoder = new(ffmpegFactory);

            return (path, range, peakDurationSeconds, onPeaks, token) =>
            {
                // Each call wraps its cancellation token in a new ExecutionStatus.
                return encoder.Value.ExtractAudioPeaks(
                    path, range, peakDurationSeconds, onPeaks, new 
                    ExecutionStatus(token));
            };
        }
    }
}
