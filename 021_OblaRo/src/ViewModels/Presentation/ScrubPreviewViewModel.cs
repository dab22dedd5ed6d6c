/*
 * Keeps a scrub-bar preview in step with a hover time, a size setting and a live render host,
 * forwarding requests to the controller it owns and reporting back what can be shown. The
 * HoverTime, Size, Track and Untrack members drive the controller; its HostChanged and
 * ReadyChanged events come back through Marshal and update the stored target and ready flag. After
 * each change, UpdateIsCurrent recomputes whether the shown frame matches the hover time. While
 * the size is Off, requests and tracking are held back rather than dropped, and the Size setter
 * replays them when the preview is turned on again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Rendering;
using OblaRo.Logging;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Presentation {
    public sealed class ScrubPreviewViewModel : ObservableObject, IScrubPreviewViewModel, IDisposable {
        /// <summary>
        /// How tall the large preview is.
        /// </summary>
        public const double LargeHeight = 120;

        /// <summary>
        /// How tall the small preview is.
        /// </summary>
        public const double SmallHeight = 72;

        /// <summary>
        /// Owned by this view model: Dispose unsubscribes from it and then disposes it.
        /// </summary>
        private readonly ScrubPreviewController _controller;
        private readonly IDispatcher _dispatcher;
        private TimeSpan? _hoverTime;
        private IRenderTarget? _previewTarget;
        private bool _isReady;
        private bool _isThumbnailCurrent;
        /// <summary>
        /// Only Untrack clears this, so turning the size Off and back on can hand the same rig to
        /// the controller again.
        /// </summary>
        private IRenderLoopHost? _live;
        private ScrubPreviewSize _size = ScrubPreviewSize.Large;

        /// <summary>
        /// The controller's events may arrive off the dispatcher's thread, so both handlers route
        /// through Marshal before touching state.
        /// </summary>
        public ScrubPreviewViewModel(ScrubPreviewController controller, IDispatcher dispatcher, ScrubPreviewSize size = ScrubPreviewSize.Large) {
            _controller = controller;
            _dispatcher = dispatcher;
            _size = size;
            _controller.HostChanged += Controller_HostChanged;
            _controller.ReadyChanged += Controller_ReadyChanged;
        }

        /// <summary>
        /// The time to preview, or <see langword="null"/> for none.
        /// </summary>
        public TimeSpan? HoverTime {
            get => _hoverTime;
            set {
                // SetProperty returns false for an unchanged value, so hovering the same time
                // sends no second request.
                if (!SetProperty(ref _hoverTime, value)) {
                    return;
                }

                // While Off the time is still stored, and the Size setter sends it once the
                // preview is turned back on.
                if (_size != ScrubPreviewSize.Off) {
                    _controller.Request(value);
                }

                UpdateIsCurrent();
            }
        }

        public ScrubPreviewSize Size {
            get => _size;
            set {
                if (!SetProperty(ref _size, value)) {
                    return;
                }

                // Any change other than to Off, including Small to Large, tracks the remembered
                // rig again and resends the held hover time.
                if (value == ScrubPreviewSize.Off) {
                    _controller.Untrack();
                }
                else if (_live is { } live) {
                    _controller.Track(live);

                    if (_hoverTime is { } holding) {
                        _controller.Request(holding);
                    }
                }

                // Both values derive from the size, so they are raised by hand alongside Size.
                OnPropertyChanged(nameof(ThumbnailHeight));
                OnPropertyChanged(nameof(PreviewTarget));
                UpdateIsCurrent();
            }
        }

        /// <summary>
        /// How tall a size's preview is.
        /// </summary>
        public static double HeightFor(ScrubPreviewSize size) => size == ScrubPreviewSize.Small ? SmallHeight : LargeHeight;

        /// <summary>
        /// Where to show the frame, or <see langword="null"/> while the size is off or there is none.
        /// </summary>
        public IRenderTarget? PreviewTarget {
            // The controller's target is kept while Off, so it reappears as soon as the size
            // changes back.
            get => _size == ScrubPreviewSize.Off ? null : _previewTarget;
        }

        /// <summary>
        /// Whether the frame in the preview is the one at <see cref="HoverTime"/>.
        /// </summary>
        public bool IsThumbnailCurrent {
            get => _isThumbnailCurrent;
        }

        /// <summary>
        /// How tall the preview draws.
        /// </summary>
        public double ThumbnailHeight {
            // Small gives 72; Large and Off both give 120.
            get => HeightFor(_size);
        }

        /// <summary>
        /// Track the live rig's frame.
        /// </summary>
        public void Track(IRenderLoopHost live) {
            _live = live;

            // While Off the rig is only remembered, and the Size setter hands it to the controller
            // later.
            if (_size != ScrubPreviewSize.Off) {
                _controller.Track(live);
            }
        }

        /// <summary>
        /// Leave the tracked rig.
        /// </summary>
        public void Untrack() {
            _live = null;
            _controller.Untrack();
        }

        private void Controller_HostChanged(IPresentationHost? host) {
            Marshal(() => {
                _previewTarget = host?.RenderTarget;
                OnPropertyChanged(nameof(PreviewTarget));
                UpdateIsCurrent();
            });
        }

        private void Controller_ReadyChanged(bool ready) {
            Marshal(() => {
                _isReady = ready;
                UpdateIsCurrent();
            });
        }

        private void Marshal(Action action) {
            // A null dispatcher, or one already on its thread, runs the action inline; otherwise
            // the action is queued and any fault is logged rather than thrown.
            if (_dispatcher is { IsSynchronized: false } dispatcher) {
                dispatcher.InvokeAsync(action).HandleFaulted(LogAspect.All);
            }
            else {
                action();
            }
        }

        private void UpdateIsCurrent() {
            // All four conditions must hold; for example, a hover time with the controller not yet
            // ready stays false until ReadyChanged(true) arrives.
            var isCurrent = _size != ScrubPreviewSize.Off && _hoverTime is not null && _isReady && _previewTarget is not null;

            // The event is raised only when the value actually flips.
            if (isCurrent != _isThumbnailCurrent) {
                _isThumbnailCurrent = isCurrent;
                OnPropertyChanged(nameof(IsThumbnailCurrent));
            }
        }

        public void Dispose() {
            _controller.HostChanged -= Controller_HostChanged;
            _controller.ReadyChanged -= Controller_ReadyChanged;
            _controller.Dispose();
        }
    }
}
