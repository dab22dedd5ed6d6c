/*
 * Choices of what an exhibit number holds, where None is zero and so is the default for an unset
 * value.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Models
{
    public enum ExhibitNumberContent
    {
        None = 0,
        MediaId = 1,
        Name = 2,
        BatesNumber = 3,
        IncrementedNumber = 4
    }
}
