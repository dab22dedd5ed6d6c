using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Models;
using OblaRo.Presentation.Composition;

namespace OblaRo.ViewModels.Presentation;

/// <summary>Owns resolution, recording and logging of displayed media.</summary>
internal sealed class PresentedMediaRecorder
{
	private readonly ConditionalWeakTable<Composition, IMediaRecord> _identified = new();
	private Composition? _recordedComposition;
	private ImmutableArray<Id<Visual>> _recordedShownLinked = ImmutableArray<Id<Visual>>.Empty;
	private IReadOnlyList<MediaFault> _recordedFaults = MediaFault.None;
	private readonly object _chainLock = new();
	private Task _chain = Task.CompletedTask;
	private IReadOnlyArray<IMediaRecord> _logged = ReadOnlyArray<IMediaRecord>.Empty;
	private IReadOnlyArray<IMediaRecord>? _shown;

	/// <summary>Records the source media record for a composition.</summary>
	public void Identify(Composition composition, IMediaRecord record) =>
		_identified.AddOrUpdate(composition, record);

	/// <summary>Begins a snapshot-based presentation recording, if signature changed.</summary>
	public bool TryBegin(CompositionState state,
	                     [NotNullWhen(true)] out Recording? recording) {
		recording = null;

		if(state.Composition is not {} composition) return false;

		if(composition == Composition.Empty) {
			if(_recordedComposition is not null) {
				_recordedComposition = null;
				_recordedShownLinked = ImmutableArray<Id<Visual>>.Empty;
				_recordedFaults = MediaFault.None;
				// The empty transition takes a FIFO turn too, so the reset happens after any
				// resolve already queued.
				new Recording(this, state).Clear();
			}
			return false;
		}

		// Content that is not ready is neither recorded nor remembered, so the same composition is
		// tried again on a later snapshot.
		if(!state.ContentReady) return false;

		var compositionChanged = !ReferenceEquals(composition, _recordedComposition);
		var faults = state.MediaFaults;
		// Both fault lists being empty counts as unchanged even when the references differ.
		var faultsChanged = !ReferenceEquals(faults, _recordedFaults)
		                    && (faults.Count > 0 || _recordedFaults.Count > 0);
		// With no tracks, the linked-clock scan below has nothing to report, so an unchanged
		// composition and fault list is enough to skip.
		if(compositionChanged == false && faultsChanged == false && composition.Tracks.IsEmpty)
			return false;

		// Linked media clock membership can change without changing the composition,
		// so it is part of the skip test.
		var shownLinked = PresentationSceneReader.GetShownLinkedIds(composition, state.Clocks);

		if(compositionChanged == false && faultsChanged == false &&
		   shownLinked.SequenceEqual(_recordedShownLinked))
			return false;

		_recordedComposition = composition;
		_recordedShownLinked = shownLinked;
		_recordedFaults      = faults;
		recording = new Recording(this, state);
		return true;
	}

	/// <summary>
	/// Resolves and logs the media shown by a composition snapshot.
	/// Invoked from <see cref="Recording.Resolve"/> after its FIFO turn.
	/// </summary>
	private async Task<IReadOnlyArray<IMediaRecord>> ResolveCore(CompositionState state,
	                                                             ISceneRecord? runScene,
	                                                             IRepository repository) {
		var composition = state.Composition!;
		var faults = state.MediaFaults;
		var shown = new List<IMediaRecord>();
		var withheld = new List<IMediaRecord>();
		void Add(IMediaRecord? record, bool isFaulted) {
			// Duplicates are tested by equivalence, not reference, and the first occurrence keeps
			// its order and fault flag.
			if(record is null || shown.Any(r => r.IsEquivalent(record))) return;
			shown.Add(record);
			if(isFaulted) withheld.Add(record);
		}

		if(runScene is not null) {
			// A running scene is attributed to the composition's root.
			Add(runScene, PresentationSceneReader.ShowsFaultedMedia(
				composition.Root, faults, excludeLinkedDocuments: true));

			// Linked media faults are attributed to the container holding that media.
			foreach(var container in
			        PresentationSceneReader.FindShownLinkedContainers(composition, state.Clocks))
			foreach(var info in PresentationSceneReader.ReadLinkedInfos(
				        composition, container)) {
				var record = await PresentationSceneReader.ResolveRecord(info, repository);
				Add(record, PresentationSceneReader.ShowsFaultedMedia(container, faults));
			}
		}
		else {
			for(int paneCount = PresentationSceneReader.GetPaneCount(composition), i = 0; i < paneCount; i++) {
				var container = PresentationSceneReader.FindPaneContent(composition, i);
				if(container is null) continue;

				var record = await PresentedRecord.Resolve(composition, i, repository);
				Add(record, PresentationSceneReader.ShowsFaultedMedia(container, faults));
			}

			// Without pane media, fall back to the record identified for this composition.
			if(shown.Count == 0 && _identified.TryGetValue(composition, out var current)) {
				Add(current, PresentationSceneReader.ShowsFaultedMedia(
					composition.Root, faults));
			}
		}

		// An empty result leaves _logged and _shown untouched.
		if(shown.Count == 0) return ReadOnlyArray<IMediaRecord>.Empty;

		var result = shown.AsReadOnlyArray();

		// Faulted records count as shown but are not logged.
		var clean = withheld.Count == 0 ? result
			: shown.Where(r => withheld.Contains(r) == false).ToReadOnly();
		// For example, shown {A, B, C} with B faulted and A already logged gives clean {A, C} and
		// toLog {C}.
		var toLog = clean.Where(r => _logged.Any(l => l.IsEquivalent(r)) == false).ToReadOnly();

		// When the shown set matches the previous snapshot, newly clean records are added to the
		// logged set; any change in what is shown restarts it from this snapshot's clean records,
		// so media that comes back later is logged again.
		_logged = result.IsSequenceEquivalent(_shown) ? _logged.Concat(toLog).ToReadOnly() : clean;
		_shown = result;
		return toLog;
	}

	/// <summary>
	/// One snapshot recording: holds the composition state and the FIFO resolution
	/// turn that produces its media set.
	///
	/// Each recording owns a turn: <see cref="Resolve"/> or <see cref="Dispose"/>
	/// advances the chain.
	/// </summary>
	internal sealed class Recording : IDisposable
	{
		private readonly PresentedMediaRecorder _recorder;
		/// <summary>
		/// Continuations run asynchronously so the next turn never runs inline inside TrySetResult
		/// on the completing thread.
		/// </summary>
		private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly Task _previous;

		/// <summary>The detached composition state. Read-only after construction.</summary>
		public CompositionState State { get; }

		internal Recording(PresentedMediaRecorder recorder, CompositionState state) {
			_recorder = recorder;
			State     = state;

			// FIFO turn: a turn runs after all earlier ones have settled. A discarded
			// recording still takes and completes its turn, which keeps the chain alive.
			lock(recorder._chainLock) {
				// Swapping under the lock gives each recording exactly one predecessor, even when
				// TryBegin runs on several threads.
				_previous        = recorder._chain;
				recorder._chain  = _done.Task;
			}
		}

		/// <summary>
		/// Executes this recording's turn and resolves it.
		/// The returned array contains the media newly recorded.
		/// </summary>
		public async Task<IReadOnlyArray<IMediaRecord>> Resolve(ISceneRecord? runScene,
		                                                       IRepository repository) {
			// Waits for every earlier recording's turn to settle, so ResolveCore runs one at a
			// time in creation order and _logged and _shown never see interleaved updates.
			await _previous.ConfigureAwait(false);
			try {
				return await _recorder.ResolveCore(State, runScene, repository)
					.ConfigureAwait(false);
			} finally {
				// Completed in finally so a failing resolve still releases the next turn; without
				// it the chain would stall forever.
				_done.TrySetResult();
			}
		}

		/// <summary>Discards earlier media once the empty transition reaches its FIFO turn.</summary>
		internal void Clear() =>
			_previous.ContinueWith(_ => {
				_recorder._shown  = null;
				_recorder._logged = ReadOnlyArray<IMediaRecord>.Empty;
				_done.TrySetResult();
			}, TaskScheduler.Default);

		/// <summary>Releases the FIFO turn if the recording is discarded without resolving.</summary>
		public void Dispose() {
			if(_done.Task.IsCompleted) return;
			// Completes only after the previous turn settles, so a discarded recording never lets
			// later turns overtake earlier ones.
			_previous.ContinueWith(_ => _done.TrySetResult(), TaskScheduler.Default);
		}
	}
}
