using System;

using OblaRo.Graphics.Interaction;
using OblaRo.Settings;

namespace OblaRo.Presentation.Interaction
{
    /// <summary>
    /// Describes the controller of user interaction with a presentation.
    /// </summary>
    public interface IPresentationInteractionController : IInteractionController
    {
        /// <summary>
        /// Gets or sets the canvas tool settings.
        /// </summary>
        CanvasToolSettings ToolSettings { get; set; }

        /// <summary>
        /// Occurs when an interaction commit is applied.
        /// </summary>
        event EventHandler<InteractionCommit> CommitApplied;

        /// <summary>
        /// Occurs when a timeline band gesture is requested.
        /// </summary>
        event EventHandler<TimelineBandGesture> TimelineBandGestureRequested;
    }
}
