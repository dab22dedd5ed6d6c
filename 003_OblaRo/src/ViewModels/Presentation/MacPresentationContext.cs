using Autofac;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Controls;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics.Animation;
using OblaRo.Media;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.Views;
using System;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Presentation {
    /// <summary>
    /// Defines the default implementation of the IPresentationContext interface
    /// for macOS.
    /// </summary>
    [ServiceRegistration(CreationPolicy.SingleInstance, typeof(IPresentationContext))]
    public class MacPresentationContext : PresentationContext {

        /// <summary>
        /// Initializes a new instance of the MacPresentationContext
        /// class.
        /// </summary>
        /// <param name="system">
        /// The system information service.
        /// </param>
        /// <param name="undoServiceFactory">
        /// The factory to produce instances of the IUndoService interface.
        /// </param>
        /// <param name="composer">
        /// The services for composing slides.
        /// </param>
        /// <param name="clipboard">
        /// The clipboard available to the application.
        /// </param>
        /// <param name="navigationService">
        /// The navigation service.
        /// </param>
        /// <param name="mediaContext">
        /// The contextual media operation provider.
        /// </param>
        /// <param name="dispatcher">
        /// The main thread dispatcher.
        /// </param>
        /// <param name="commandManager">
        /// A reference to the command manager.
        /// </param>
        /// <param name="oblaRoContext">
        /// A reference to the application context.
        /// </param>
        public MacPresentationContext(
            Lazy<IViewerViewModel> viewer,
            Lazy<IDesignationDashboardViewModel> dashboard,
            Func<IFloatingPresentationDisplayViewModel> floatingDisplayFactory,
            Func<IDisplay, IPresentationDisplayViewModel> liveDisplayFactory,
            ISystemInfo system,
            IWorkList workList,
            Func<IPublishLockDialogViewModel> publishLockModelFactory,
            Func<ITuningViewModel> tuningModelFactory,
            Func<ITimelineViewModel> timelineModelFactory,
            Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
            Func<IPresentationHost> hostFactory,
            Func<IViewModel, IPresentationContextualMenuViewModel> contextualMenuModelFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IPresentationComposer composer,
            IClipboard clipboard,
            INavigationService navigationService,
            IMediaContext mediaContext,
            IPresentationDispatcher dispatcher,
            ICommandManager commandManager,
            IMacOblaRoContext oblaRoContext)
            : base(
                viewer,
                dashboard,
                floatingDisplayFactory,
                liveDisplayFactory,
                system,
                workList,
                publishLockModelFactory,
                tuningModelFactory,
                timelineModelFactory,
                canvasRendererFactory,
                hostFactory,
                contextualMenuModelFactory,
                dropListenerFactory,
                undoServiceFactory,
                composer,
                clipboard,
                navigationService,
                mediaContext,
                dispatcher,
                commandManager,
                oblaRoContext) {
        }

        /// <inheritdoc />
        protected override async Task OnPresentationModeChanged(PresentationMode newMode, PresentationMode oldMode) {
            // The runtime is checked as well as the assembly, so this override does nothing unless
            // the process is actually on macOS; the base handling, if any, is not invoked here
            // either.
            if (!Globals.Platform.Runtime.IsMacOs) {
                return;
            }

            // Only transitions to or from None count. A switch between two non-None modes, or None
            // to None, leaves both flags false and the dispatched action does nothing.
            var isPresentationOpening = oldMode == PresentationMode.None && newMode != PresentationMode.None;
            var isPresentationClosing = oldMode != PresentationMode.None && newMode == PresentationMode.None;

            // The interop property is set through the main thread dispatcher, because this
            // override can be reached off that thread and window state belongs to it. Awaiting
            // keeps the mode change from completing before the window is updated.
            await OblaRoContext.MainThreadDispatcher.InvokeAsync(() => {
                // Opening takes no action on this platform; the branch is kept so that closing is
                // tested only when opening is false.
                if (isPresentationOpening) {
                    // NoOp!
                } else if (isPresentationClosing) {
                    // Full-screen extension is switched off only when the presentation ends, so it
                    // stays in whatever state it had while any presentation mode is active.
                    OblaRoContext.Interop.ExtendWindowToFullScreen = false;
                }
            });
        }

        /// <summary>
        /// Hides the base property with the macOS-typed context so Interop can be reached. The cast
        /// throws InvalidCastException if the base context is not an IMacOblaRoContext; the
        /// constructor's parameter type is what ensures it is.
        /// </summary>
        protected new IMacOblaRoContext OblaRoContext => (IMacOblaRoContext)base.OblaRoContext;
    }
}
