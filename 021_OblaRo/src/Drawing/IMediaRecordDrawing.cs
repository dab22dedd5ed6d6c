/*
 * Canvas drawing that exposes a read-only MediaRecordSet.
 */
using OblaRo.Models;

namespace OblaRo.Drawing;

public interface IMediaRecordDrawing : ICanvasDrawing
{
    #region Properties

    MediaRecordSet RecordSet { get; }

    #endregion
}
