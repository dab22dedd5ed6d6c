using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Media {
	/// <summary>
	///   Configuration for the shared waveform peak cache and its progressive scheduler.
	/// </summary>
	public sealed record WaveformPeakCacheOptions {
		/// <summary>
		///   Width, in seconds, of each stored peak bucket.
		/// </summary>
		public float BaseBucketSeconds { get; init; } = 0.025F;

		/// <summary>
		///   Width, in seconds, of the chunks the cache decodes and stores independently.
		/// </summary>
		public double ChunkSeconds { get; init; } = 300;

		/// <summary>
		///   Maximum number of adjacent chunks one decode run covers.
		/// </summary>
		public int MaxChunksPerDecode { get; init; } = 4;

		/// <summary>
		///   Maximum number of sources kept in memory at once. The least recently used sources are
		///   evicted.
		/// </summary>
		public int MaxEntries { get; init; } = 4;

		/// <summary>
		///   Maximum number of decode workers running for one source.
		/// </summary>
		public int MaxWorkers { get; init; } = 1;
	}

	/// <summary>
	///   Shared in-memory peak cache. Sources are computed in chunks, starting with the chunk that
	///   covers the requested range.
	/// </summary>
	public class WaveformPeakCache : ServiceBase, IWaveformPeakCache {
		private readonly IAudiovisualProbe _probe;
		private readonly WaveformPeakExtraction _extract;
		private readonly WaveformPeakCacheOptions _options;
		private readonly object _gate = new();
		/// <summary>
		/// Lookup ignores case, so paths that differ only in case share one entry.
		/// </summary>
		private readonly Dictionary<string, WaveformPeakSource> _entries = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Holds the same keys as _entries. Index 0 is the least recently used entry.
		/// </summary>
		private readonly List<string> _accessOrder = new();

		public WaveformPeakCache(IAudiovisualProbe probe, WaveformPeakExtraction extraction,
			WaveformPeakCacheOptions options, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) {
			_probe = probe;
			_extract = extraction;
			_options = options ?? new WaveformPeakCacheOptions();
		}

		/// <summary>
		///   Returns the peak source for a file, starting its computation if it has none. The
		///   optional <paramref name="priorityRange"/> makes the scheduler compute that range first.
		/// </summary>
		public IWaveformPeakSource GetOrCreate(string sourcePath, TimeRange? priorityRange = default) {
			// Sources that are dropped or evicted are disposed in the finally block, so the cache
			// lock is never held while disposing.
			var evicted = new List<WaveformPeakSource>();
			try {
				lock(_gate) {
					if(_entries.TryGetValue(sourcePath, out var existing)) {
						if(existing.Error == null) {
							Touch(sourcePath);
							return existing;
						}
						// A failed source is dropped and recomputed; the old source is disposed
						// outside the cache lock.
						_entries.Remove(sourcePath);
						_accessOrder.RemoveAll(key => StringComparer.OrdinalIgnoreCase.Equals(key, sourcePath));
						evicted.Add(existing);
					}
				}

				// The probe runs outside the lock, so another caller may add this path in the
				// meantime. That is why the entry is checked again below.
				var info = _probe.GetMediaInfo(sourcePath);
				// The source constructor requires a positive duration. Files with no audio or a
				// zero duration get null and no entry.
				if(info.AudioStream == null || info.Duration <= TimeSpan.Zero) return null;

				lock(_gate) {
					if(_entries.TryGetValue(sourcePath, out var existing)) {
						Touch(sourcePath);
						return existing;
					}

					var source = new WaveformPeakSource(sourcePath, info.Duration, _options, _extract,
						priorityRange);
					_entries[sourcePath] = source;
					_accessOrder.Add(sourcePath);
					// A MaxEntries value below 1 is treated as 1, so the source just added is
					// never evicted here.
					while(_entries.Count > Math.Max(1, _options.MaxEntries)) {
						// Evict the least recently used entry.
						var oldest = _accessOrder[0];
						_accessOrder.RemoveAt(0);
						evicted.Add(_entries[oldest]);
						_entries.Remove(oldest);
					}
					return source;
				}
			}
			finally {
				// Disposal is not awaited, and its faults are handled rather than thrown to the
				// caller.
				foreach(var source in evicted) source.DisposeAsync().AsTask().HandleFaulted();
			}
		}

		/// <inheritdoc/>
		public IWaveformPeakSource TryGet(string sourcePath) {
			lock(_gate) {
				// A failed source counts as absent. Only GetOrCreate replaces it.
				if(_entries.TryGetValue(sourcePath, out var source) && source.Error == null) {
					Touch(sourcePath);
					return source;
				}
				return null;
			}
		}

		// Must be called with _gate held.
		private void Touch(string sourcePath) {
			_accessOrder.RemoveAll(key => StringComparer.OrdinalIgnoreCase.Equals(key, sourcePath));
			_accessOrder.Add(sourcePath);
		}

		protected override async ValueTask DisposeAsyncCore() {
			List<WaveformPeakSource> sources;
			lock(_gate) {
				sources = _entries.Values.ToList();
				_entries.Clear();
				_accessOrder.Clear();
			}

			foreach(var source in sources) await source.DisposeAsync();
			await base.DisposeAsyncCore();
		}
	}

	/// <summary>
	///   A single file's peak state on a fixed bucket grid, computed chunk by chunk in the
	///   background. Disposing cancels the computation.
	/// </summary>
	internal sealed class WaveformPeakSource : IWaveformPeakSource {
		private readonly object _gate = new();
		private readonly CancellationTokenSource _cts = new();
		private readonly string _path;
		private readonly WaveformPeakExtraction _extract;
		private readonly float[] _minPeaks;
		private readonly float[] _maxPeaks;
		/// <summary>
		/// For each chunk, the number of buckets filled from the start of that chunk. It only ever
		/// grows.
		/// </summary>
		private readonly int[] _chunkFilled;
		private readonly List<int> _pendingChunks;
		private readonly List<Task> _workers = new();
		private readonly double _secondsPerBucket;
		private readonly int _bucketCount;
		private readonly int _bucketsPerChunk;
		private readonly int _chunkCount;
		private readonly int _maxChunksPerRun;
		private readonly int _workerCount;
		private TimeRange _priorityRange;
		private int _completedChunks;
		private Exception _error;

		public event EventHandler Updated;

		public TimeSpan Duration { get; }

		public float SecondsPerBucket => (float)_secondsPerBucket;

		public Exception Error {
			get {
				lock(_gate) return _error;
			}
		}

		public bool IsComplete {
			get {
				lock(_gate) return _completedChunks == _chunkCount;
			}
		}

		public WaveformPeakSource(string path, TimeSpan duration, WaveformPeakCacheOptions options,
			WaveformPeakExtraction extract, TimeRange? priorityRange = default) {
			Guard.IsTrue(duration > TimeSpan.Zero, nameof(duration));
			_path = path;
			_extract = extract;
			Duration = duration;
			_secondsPerBucket = options.BaseBucketSeconds;
			// For example, 700 s at 0.025 s per bucket gives 28000 buckets. 300 s chunks give
			// 12000 buckets per chunk, so there are 3 chunks of 12000, 12000 and 4000 buckets.
			_bucketCount = Math.Max(1, (int)Math.Ceiling(duration.TotalSeconds / _secondsPerBucket));
			_bucketsPerChunk = Math.Max(1, (int)Math.Round(options.ChunkSeconds / _secondsPerBucket));
			_chunkCount = (_bucketCount + _bucketsPerChunk - 1) / _bucketsPerChunk;
			_maxChunksPerRun = Math.Max(1, options.MaxChunksPerDecode);
			_minPeaks = new float[_bucketCount];
			_maxPeaks = new float[_bucketCount];
			_chunkFilled = new int[_chunkCount];
			_pendingChunks = Enumerable.Range(0, _chunkCount).ToList();
			_priorityRange = priorityRange ?? TimeRange.Empty;
			// There are never more workers than chunks.
			_workerCount = Math.Clamp(options.MaxWorkers, 1, _chunkCount);
			// The work runs on plain thread-pool tasks, not the foreground OblaRoContext.
			for(var worker = 0; worker < _workerCount; worker++) _workers.Add(Task.Run(RunWorker));
		}

		public void RequestPriority(TimeRange range) {
			lock(_gate) _priorityRange = range;
		}

		/// <inheritdoc/>
		public bool IsRangeFilled(TimeRange range) {
			lock(_gate) return IsRangeFilledLocked(range);
		}

		public PeakInfo[] Slice(TimeRange range, float peakDurationSeconds, out bool isComplete) {
			Guard.IsTrue(peakDurationSeconds > 0, nameof(peakDurationSeconds));
			// For example, a 10 s range with 0.1 s peaks gives 100 peaks of 0.1 s each. An empty
			// range still gives one peak.
			var count = Math.Max(1, (int)Math.Ceiling(range.Duration.TotalSeconds / peakDurationSeconds));
			var samplesPerPeak = range.Duration.TotalSeconds / count;
			var results = new PeakInfo[count];
			lock(_gate) {
				for(var i = 0; i < count; i++) {
					var peakBegin = range.Begin.TotalSeconds + i * samplesPerPeak;
					// Indexes are clamped so that a range past the end reads the last bucket, and
					// "to" is never below "from".
					var from = Math.Clamp((int)(peakBegin / _secondsPerBucket), 0, _bucketCount - 1);
					var to = Math.Clamp((int)Math.Ceiling((peakBegin + samplesPerPeak) / _secondsPerBucket) - 1, from, _bucketCount - 1);
					// Min and max start at 0, so unfilled buckets show as a flat line, and every
					// peak keeps min ≤ 0 ≤ max.
					var min = 0F;
					var max = 0F;
					for(var bucket = from; bucket <= to; bucket++) {
						if(_minPeaks[bucket] < min) min = _minPeaks[bucket];
						if(_maxPeaks[bucket] > max) max = _maxPeaks[bucket];
					}
					results[i] = new PeakInfo(min, max, range.Begin + TimeSpan.FromSeconds(i * samplesPerPeak));
				}
				isComplete = IsRangeFilledLocked(range);
			}
			return results;
		}

		public async ValueTask DisposeAsync() {
			// Cancelling first stops any decode in progress. Clearing the pending chunks stops
			// workers from taking new runs. The error makes the cache treat this source as failed.
			_cts.Cancel();
			lock(_gate) {
				_pendingChunks.Clear();
				_error ??= new OperationCanceledException("The waveform peak source was evicted.");
			}

			RaiseUpdated();
			try {
				await Task.WhenAll(_workers);
			}
			// Ignore cancellation and any other per-chunk decode errors during teardown.
			catch {
				// Ignored.
			}

			_cts.Dispose();
		}

		// Must be called with _gate held.
		private bool IsRangeFilledLocked(TimeRange range) {
			var first = Math.Clamp((int)(range.Begin.TotalSeconds / _secondsPerBucket), 0, _bucketCount - 1);
			var last = Math.Clamp((int)Math.Ceiling(range.End.TotalSeconds / _secondsPerBucket) - 1, first, _bucketCount - 1);
			// Each chunk the range touches must be filled past the range's last bucket within that
			// chunk.
			for(var chunk = first / _bucketsPerChunk; chunk <= last / _bucketsPerChunk; chunk++) {
				var localLast = Math.Min(last - chunk * _bucketsPerChunk, BucketsInChunk(chunk) - 1);
				if(_chunkFilled[chunk] <= localLast) return false;
			}
			return true;
		}

		private async Task RunWorker() {
			try {
				while(TryTakeRun(out var firstChunk, out var chunkCount)) {
					var runStart = firstChunk * _bucketsPerChunk;
					// Only the last chunk can be shorter, so runEnd is clamped to _bucketCount.
					var runEnd = Math.Min(_bucketCount, (firstChunk + chunkCount) * _bucketsPerChunk);
					var lastChunk = firstChunk + chunkCount - 1;

					long received = 0;
					// ConfigureAwait(false) so the run resumes on the thread pool.
					await _extract(_path,
						new TimeRange(TimeSpan.FromSeconds(runStart * _secondsPerBucket),
							TimeSpan.FromSeconds(Math.Min(Duration.TotalSeconds, runEnd * _secondsPerBucket))),
						(float)_secondsPerBucket,
						peaks => {
							lock(_gate) {
								foreach(var p in peaks) {
									// "received" counts across all callbacks of this run. Peaks
									// past runEnd are dropped.
									var bucket = runStart + (int)(received++);
									if(bucket >= runEnd) break;
									_minPeaks[bucket] = p.Min;
									_maxPeaks[bucket] = p.Max;
								}
								UpdateFilledLocked(firstChunk, lastChunk, runStart + (int)Math.Min(received, runEnd - runStart));
							}
							RaiseUpdated();
						}, _cts.Token).ConfigureAwait(false);

					// Mark the run fully filled even when the buckets past the audio end stayed empty
					// and the callback never carried that high-water mark.
					lock(_gate) {
						UpdateFilledLocked(firstChunk, lastChunk, runEnd);
						// When this count reaches _chunkCount, IsComplete becomes true.
						_completedChunks += chunkCount;
					}
					RaiseUpdated();
				}
			}
			catch(OperationCanceledException) {
				// Eviction or disposal; the source handed out stays a valid (partial) display.
			}
			catch(Exception e) {
				// Clearing the pending chunks ends every worker's next TryTakeRun, so IsComplete
				// never becomes true after an error.
				lock(_gate) {
					_error = e;
					_pendingChunks.Clear();
				}
				RaiseUpdated();
			}
		}

		private bool TryTakeRun(out int firstChunk, out int chunkCount) {
			lock(_gate) {
				firstChunk = -1;
				chunkCount = 0;
				if(_pendingChunks.Count == 0) return false;

				// The first pending chunk overlapping the requested range, otherwise the earliest one.
				var pick = 0;
				if(_priorityRange.IsEmpty == false) {
					for(var i = 0; i < _pendingChunks.Count; i++) {
						if(ChunkRange(_pendingChunks[i]).Overlaps(_priorityRange)) {
							pick = i;
							break;
						}
					}
				}

				firstChunk = _pendingChunks[pick];
				// Spread the pending chunks evenly across the workers, capped per run.
				var runSize = Math.Min(_maxChunksPerRun, (_pendingChunks.Count + _workerCount - 1) / _workerCount);
				chunkCount = 1;
				// Only consecutive chunk numbers join a run, so each decode covers one contiguous
				// time span.
				while(chunkCount < runSize && pick + chunkCount < _pendingChunks.Count &&
				      _pendingChunks[pick + chunkCount] == firstChunk + chunkCount) chunkCount++;
				_pendingChunks.RemoveRange(pick, chunkCount);
				return true;
			}
		}

		private void UpdateFilledLocked(int firstChunk, int lastChunk, int highWaterBucket) {
			for(var chunk = firstChunk; chunk <= lastChunk; chunk++) {
				var local = Math.Min(highWaterBucket - chunk * _bucketsPerChunk, BucketsInChunk(chunk));
				// The fill count is only ever raised, so a late or smaller report never shrinks
				// it.
				if(local > _chunkFilled[chunk]) _chunkFilled[chunk] = local;
			}
		}

		private TimeRange ChunkRange(int chunk) {
			var firstBucket = chunk * _bucketsPerChunk;
			return new TimeRange(TimeSpan.FromSeconds(firstBucket * _secondsPerBucket),
				TimeSpan.FromSeconds((firstBucket + BucketsInChunk(chunk)) * _secondsPerBucket));
		}

		private int BucketsInChunk(int chunk) => Math.Min(_bucketsPerChunk, _bucketCount - chunk * _bucketsPerChunk);

		private void RaiseUpdated() {
			try {
				Updated?.Invoke(this, EventArgs.Empty);
			}
			catch(Exception e) {
				Log.Handle(e);
			}
		}
	}
}
