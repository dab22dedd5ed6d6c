using System;
using System.Collections.Generic;
using System.Linq;

using OblaRo;
using OblaRo.Media;

namespace OblaRo.Media
{
    /// <summary>
    /// Streaming 16-bit mono PCM → peak buckets. FFmpeg delivers mono PCM chunks that do
    /// not align with bucket boundaries, so the bucketizer walks sample-by-sample and
    /// closes out a PeakInfo whenever its sample counter crosses the next boundary. The
    /// remainder bucket is drained by <see cref="Complete"/> at EOF.
    /// </summary>
    public sealed partial class PcmPeakBucketizer
    {
        private readonly TimeRange _range;
        private readonly double _samplesPerPeak;
        private readonly double _secondsPerPeak;

        private long _sampleIndex;
        private long _nextBoundary;
        private int _bucketIndex;
        private float _min;
        private float _max;
        private bool _hasCarryByte;
        private byte _carryByte;

        private readonly List<PeakInfo> _completed = new List<PeakInfo>();

        public PcmPeakBucketizer(int sampleRate, TimeRange range, float peakDurationSeconds, TimeSpan audioStartOffset = default)
        {
            Guard.IsTrue(sampleRate > 0, nameof(sampleRate));
            Guard.IsTrue(peakDurationSeconds > 0, nameof(peakDurationSeconds));
            _range = range;
            // At least one bucket, even for an empty range. A 10 s range with 0.3 s peaks gives
            // ceil(33.3) = 34 buckets.
            PeakCount = Math.Max(1, (int)Math.Ceiling(range.Duration.TotalSeconds / peakDurationSeconds));
            // Each bucket is stretched to cover the range exactly, so 10/34 ≈ 0.294 s.
            _secondsPerPeak = range.Duration.TotalSeconds / PeakCount;

            // Samples over [range.Start, range.End], then across PeakCount buckets.
            _samplesPerPeak = Math.Max(1d, range.Duration.TotalSeconds * sampleRate / PeakCount);
            // The first boundary is truncated, so 14117.6 samples per peak at 48 kHz gives 14117.
            _nextBoundary = (long)_samplesPerPeak;

            // Skipping ahead makes buckets before the audio's start close empty on the first
            // sample. A 1 s offset at 48 kHz starts at index 48000. A negative offset is ignored.
            if (audioStartOffset > TimeSpan.Zero)
            {
                _sampleIndex = (long)(audioStartOffset.TotalSeconds * sampleRate);
            }
        }

        public int PeakCount { get; }

        /// <summary>
        /// Returns only the buckets closed by this chunk, often none.
        /// </summary>
        public PeakInfo[] Write(byte[] buffer, int count)
        {
            _completed.Clear();
            int i = 0;

            // Reassemble a 16-bit sample split across two chunks.
            if (_hasCarryByte && count > 0)
            {
                _hasCarryByte = false;
                // The carried byte is the low half and buffer[0] the high half. A zero-length
                // chunk keeps the carry.
                Fold((short)(_carryByte | (buffer[0] << 8)));
                i = 1;
            }

            while (i + 1 < count)
            {
                Fold((short)(buffer[i] | (buffer[i + 1] << 8)));
                i += 2;
            }

            if (i < count)
            {
                _carryByte = buffer[count - 1];
                _hasCarryByte = true;
            }

            return _completed.ToArray();
        }

        /// <summary>
        /// Emits every remaining bucket, including empty ones, so the total emitted equals
        /// PeakCount. A pending odd byte is never folded.
        /// </summary>
        public PeakInfo[] Complete()
        {
            _completed.Clear();
            while (_bucketIndex < PeakCount)
                CloseBucket();
            return _completed.ToArray();
        }

        private void Fold(short sample)
        {
            // Samples past the last bucket are dropped.
            if (_bucketIndex >= PeakCount)
                return;
            // One sample can cross several boundaries, for example after an offset jump. This loop
            // depends on CloseBucket advancing _bucketIndex and _nextBoundary.
            while (_sampleIndex >= _nextBoundary)
            {
                CloseBucket();
                if (_bucketIndex >= PeakCount)
                    return;
            }
            // This maps -32768 to -1.0 and 32767 to about 0.99997.
            float v = sample / 32768f;
            if (v < _min) _min = v;
            if (v > _max) _max = v;
            _sampleIndex++;
        }

        /// <summary>
        /// Emits the current bucket, at its start time within the range, and opens the next one.
        /// A bucket that took no samples is emitted flat, with Min and Max both zero.
        /// </summary>
        private void CloseBucket()
        {
            _completed.Add(new PeakInfo(_min, _max, _range.Begin + TimeSpan.FromSeconds(_bucketIndex * _secondsPerPeak)));
            _min = 0;
            _max = 0;
            _bucketIndex++;
            // Boundaries are truncated the same way as the first one.
            _nextBoundary = (long)((_bucketIndex + 1) * _samplesPerPeak);
        }
    }
}
