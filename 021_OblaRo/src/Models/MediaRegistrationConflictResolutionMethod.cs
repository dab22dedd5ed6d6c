/*
 * Options for a media registration conflict; None is the zero default.
 */
namespace OblaRo.Models
{
    public enum MediaRegistrationConflictResolutionMethod
    {
        None,

        AddAndAutoUpdateId,

        ReplaceAndUpdateAssociatedRecords,

        ReplaceAndDeleteAssociatedRecords,
    }
}
