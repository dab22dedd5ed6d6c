/*
 * Base contract for media case records, giving the barcode, media ID and type, admission state,
 * attributes and a label built from optional settings.
 */
using OblaRo.Media;
using OblaRo.Settings;
using System;

namespace OblaRo.Models
{
    public interface IMediaRecord : ICaseRecord
    {
        event EventHandler? BarcodeChanged;

        string GetLabel(IMediaLabelSettings? labelSettings = null);

        IMediaSourceRecord MediaSourceRecord { get; }

        string Barcode { get; }

        MediaId MediaId { get; }

        MediaType MediaType { get; set; }

        bool IsAdmitted { get; }

        DateTime? AdmittedOn { get; }

        /// <summary>
        /// The generic IMediaRecord&lt;TAttr&gt; hides this property with a narrower attribute
        /// type.
        /// </summary>
        IMediaAttributes Attributes { get; }
    }
}
