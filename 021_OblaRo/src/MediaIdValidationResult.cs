/*
 * Media ID validation outcomes; InUse is separate from Invalid, and Valid is the zero default.
 */
namespace OblaRo
{
    public enum MediaIdValidationResult
    {
        Valid,
        Invalid,
        InUse,
    }
}
