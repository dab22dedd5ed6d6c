/*
 * Choices for treatments when a document is created; Unspecified is the zero default.
 */
namespace OblaRo.Settings;

public enum CreateDocumentTreatmentHandling
{
    Unspecified,
    AsTreatmentRecords,
    FlattenedAsPages,
    IgnoreTreatments,
}
