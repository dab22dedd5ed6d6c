/*
 * Annotation record that is an L3 media item with a file and annotation attributes, exposing a
 * nullable filename, a default-filename setter and shared annotations.
 */
using OblaRo.Collections;

namespace OblaRo.Models
{
    public interface IAnnotationRecord : IL3Media, IMediaRecordWithFile, IMediaRecord<IAnnotationAttributes>
    {
        void SetDefaultFilename();

        string? Filename { get; set; }

        IRecordList<IAnnotationRecord> SharedAnnotations { get; }

        bool HasTreatmentFile { get; }
    }
}
