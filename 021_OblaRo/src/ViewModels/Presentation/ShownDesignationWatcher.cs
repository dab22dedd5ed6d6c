/*
 * Turns changes to one bound designation, its links and descendants, two settings objects and the
 * transcript highlighters into a single debounced refresh callback. Bind subscribes to the
 * designation under _gate, Unbind and Dispose detach it, and a generation counter makes any
 * pending refresh drop out once a newer request or an unbind has happened. Refreshes run on the
 * thread pool after Debounce and receive the watcher itself. The transcript toolkit is fetched
 * lazily on the first bind and kept until Dispose. The settings subscriptions last from
 * construction until Dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections.Specialized;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Settings;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Presentation {
    /// <summary>
    /// Watches the mounted leaf's card row and transcript highlights, for a refresh that rebuilds what the leaf carries for them.
    /// </summary>
    internal sealed class ShownDesignationWatcher : IDisposable {
        private readonly DesignationSettings _designations;
        private readonly ScrollingTextSettings _transcriptText;
        private readonly Func<ITranscriptToolkit> _transcriptToolkit;
        /// <summary>
        /// Invoked on a thread-pool thread outside _gate, so it may read Designation and
        /// ComposedSignature but sees them only as of that moment.
        /// </summary>
        private readonly Action<ShownDesignationWatcher> _refresh;
        private ITranscriptToolkit? _watchedToolkit;
        private Designation? _designation;
        private string? _composedSignature;
        /// <summary>
        /// Bumped by every request and every unbind; pending refreshes compare their captured value
        /// against it through Interlocked and Volatile.
        /// </summary>
        private int _generation;
        private bool _isDisposed;
        private readonly object _gate = new();

        /// <summary>
        /// Init-only, so a pending delay always uses the value set when the watcher was created.
        /// </summary>
        public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(250);

        public ShownDesignationWatcher(DesignationSettings designations, ScrollingTextSettings transcriptText, Func<ITranscriptToolkit> transcriptToolkit, Action<ShownDesignationWatcher> refresh) {
            _designations = designations;
            _transcriptText = transcriptText;
            _transcriptToolkit = transcriptToolkit;
            _refresh = refresh;
            _designations.PresentationSettingsChanged += HandleSettingsChanged;
            _transcriptText.PresentationSettingsChanged += HandleSettingsChanged;
        }

        public Designation? Designation {
            get {
                lock (_gate) {
                    return _designation;
                }
            }
        }

        /// <summary>
        /// The designation's saved presentation at the moment the shown leaf composed: a refresh rebuilds only when it changes.
        /// </summary>
        public string? ComposedSignature {
            get {
                lock (_gate) {
                    return _composedSignature;
                }
            }
            set {
                lock (_gate) {
                    _composedSignature = value;
                }
            }
        }

        /// <summary>
        /// Points at the designation on show, its row and transcript now watched.
        /// </summary>
        public void Bind(Designation designation, Func<string?> composedSignature) {
            lock (_gate) {
                if (_isDisposed) {
                    return;
                }

                // Rebinding the same or an equivalent designation keeps the existing subscriptions
                // and does not call composedSignature again.
                if (_designation is { } current && (ReferenceEquals(current, designation) || current.IsEquivalent(designation))) {
                    return;
                }

                UnbindUnderLock();
                _designation = designation;
                // The signature factory runs while _gate is held, so it must not call back into
                // this watcher's locked members.
                _composedSignature = composedSignature();

                designation.ChangedAsync += HandleRecordChangedAsync;
                designation.AssociatedChangedAsync += HandleRecordChangedAsync;
                designation.ChildCollectionChanged += HandleLinksChanged;
                designation.DescendantsChanged += HandleDescendantsChanged;
                designation.Deleted += HandleDeleted;

                // The toolkit is subscribed once only; while unbound, its highlighter events still
                // reach RequestRefresh, which returns early because no designation is set.
                if (_watchedToolkit is null) {
                    _watchedToolkit = _transcriptToolkit();
                    _watchedToolkit.HighlightersChanged += HandleHighlightersChanged;
                }
            }
        }

        public void Unbind() {
            lock (_gate) {
                UnbindUnderLock();
            }
        }

        public void Dispose() {
            ITranscriptToolkit? toolkit;

            // Only the first call gets past the flag; the unsubscriptions after the lock therefore
            // run once.
            lock (_gate) {
                if (_isDisposed) {
                    return;
                }

                _isDisposed = true;
                UnbindUnderLock();
                toolkit = _watchedToolkit;
                _watchedToolkit = null;
            }

            _designations.PresentationSettingsChanged -= HandleSettingsChanged;
            _transcriptText.PresentationSettingsChanged -= HandleSettingsChanged;

            if (toolkit is not null) {
                toolkit.HighlightersChanged -= HandleHighlightersChanged;
            }
        }

        private void UnbindUnderLock() {
            if (_designation is { } bound) {
                bound.ChangedAsync -= HandleRecordChangedAsync;
                bound.AssociatedChangedAsync -= HandleRecordChangedAsync;
                bound.ChildCollectionChanged -= HandleLinksChanged;
                bound.DescendantsChanged -= HandleDescendantsChanged;
                bound.Deleted -= HandleDeleted;
            }

            _designation = null;
            _composedSignature = null;
            // Also cancels a pending refresh for the old designation, because its captured
            // generation no longer matches.
            Interlocked.Increment(ref _generation);
        }

        /// <summary>
        /// Asks for one refresh, folding requests made within the debounce into the last of them.
        /// </summary>
        public void RequestRefresh() {
            // Rejects requests after Dispose or while unbound; the increment below happens outside
            // the lock.
            lock (_gate) {
                if (_isDisposed || _designation is null) {
                    return;
                }
            }

            // For example, with the 250 ms default, requests at 0 ms and 100 ms capture 1 and 2;
            // at 250 ms the first sees 2 and quits, and at 350 ms the second refreshes.
            var generation = Interlocked.Increment(ref _generation);

            TaskHelper.InvokeOnThreadPool(async () => {
                await Task.Delay(Debounce);

                // Designation is read through its locked getter, so an unbind during the delay
                // also stops the refresh.
                if (generation != Volatile.Read(ref _generation) || Designation is null) {
                    return;
                }

                _refresh(this);
            }).HandleFaulted(LogAspect.All);
        }

        private Task HandleRecordChangedAsync(object? sender, EventArgs e) {
            RequestRefresh();
            return Task.CompletedTask;
        }

        private void HandleLinksChanged(object? sender, CollectionChangeEventArgs e) {
            RequestRefresh();
        }

        private void HandleDescendantsChanged(object? sender, EventArgs e) {
            RequestRefresh();
        }

        private void HandleDeleted(object? sender, EventArgs e) {
            // A deleted record is detached instead of refreshed, and that also cancels any refresh
            // already waiting.
            Unbind();
        }

        private void HandleSettingsChanged(object? sender, EventArgs e) {
            RequestRefresh();
        }

        private Task HandleHighlightersChanged(object? sender, EventArgs e) {
            RequestRefresh();
            return Task.CompletedTask;
        }
    }
}
