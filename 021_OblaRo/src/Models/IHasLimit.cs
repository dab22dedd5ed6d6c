/*
 * Media record with a duration and an optional limit, where CreateLimit returns a concrete Limit
 * while the property holds a nullable ILimit.
 */
namespace OblaRo.Models
{
    public interface IHasLimit : IMediaRecord, IHasDuration
    {
        Limit CreateLimit();

        ILimit? Limit { get; set; }
    }
}
