/*
 * Contract for a canvas-based designation editor. It adds and selects links, plays the
 * designation, previews it and supports hold-to-play. It also saves text, zoom and tune position,
 * steps to the previous or next scene, and edits the start and stop page lines. TuningModel holds
 * the clip and link time codes. The video crop is kept as a zoom value plus a center point.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface IDesignationEditorViewModel : ICanvasViewModel, ICanTransformToScreen, IHasCanvasContext, IDockableViewModel, ILinkTuningHost
    {
        Task ClearContent();
        Task<Link> AddLink();

        Task PlayTunePosition();
        void PlayDesignation();
        Task PreviewDesignationStart();
        Task PreviewDesignationStop();
        Task BeginHoldToPlay();
        Task EndHoldToPlay();

        Task SaveText();
        Task SaveZoom();
        /// <summary>
        /// The nullable bool gives callers a third outcome besides true and false.
        /// </summary>
        Task<bool?> SaveTunePosition();

        Task<bool> SelectPreviousScene();
        Task<bool> SelectNextScene();

        Task EditStartPageLine();
        Task EditStopPageLine();

        ILinkViewModel? SelectedLink { get; set; }

        ObservableList<ILinkViewModel> Links { get; }

        /// <summary>
        /// Gets the model controlling the clip and link time codes.
        /// </summary>
        ITuningViewModel TuningModel { get; }

        DesignationRecordSet ActiveRecordSet { get; }

        Link? LastAddLink { get; set; }

        bool IsPlayingPreview { get; }

        //The designation's video crop properties
        float VideoZoom { get; set; }
        float VideoCenterX { get; set; }
        float VideoCenterY { get; set; }
    }
}
