/*
 * Scrolling text drawing bound at construction to a MediaRecordSet.
 */
using OblaRo.Drawing;
using OblaRo.Models;

#nullable disable

namespace OblaRo.Graphics.Drawings
{
    public class DesignationTextDrawing : ScrollingTextDrawing, IMediaRecordDrawing
    {
        public DesignationTextDrawing(MediaRecordSet recordSet, ICanvasContext canvasContext) : base(canvasContext)
        {
            RecordSet = recordSet;
        }

        public MediaRecordSet RecordSet { get; }

        /// <summary>
        /// Writing through the interface forwards to the CanvasContext on the CanvasDrawing base.
        /// </summary>
        ICanvasContext ICanvasDrawing.CanvasContext { get => CanvasContext; set => ((CanvasDrawing)this).CanvasContext = value; }
    }
}
