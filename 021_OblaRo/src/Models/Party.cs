/*
 * Two parties, Plaintiff and Defendant; Plaintiff is the zero default.
 */
namespace OblaRo.Models
{
    public enum Party
    {
        Plaintiff,
        Defendant
    }
}
