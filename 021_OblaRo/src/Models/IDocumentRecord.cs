/*
 * L1 document record with an imageable file that can be admitted, reporting whether its file is a
 * PDF and whether it has several pages.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Models
{
    public interface IDocumentRecord : IL1MediaWithFile, IMediaRecordWithFile<IImageableFile>, IAdmittableRecord
    {
        bool IsMultiPageFile { get; }

        bool IsPdf { get; }
    }
}
