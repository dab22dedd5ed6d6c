/*
 * Codes for kinds of case activity, with explicit values spaced by thousands, so adding or
 * reordering members leaves existing codes unchanged.
 */
namespace OblaRo.Models
{
    public enum CaseActivityType
    {
        Unspecified = 0,
        Logging = 1,
        Error = 1000,
        CommandExecution = 2000,
        RecordCreated = 3000,
        RecordUpdated = 3001,
        RecordDeleted = 3002,
    }
}
