namespace OblaRo.Models
{
    /// <summary>
    /// Interface for activity details so they can carry their <see cref="CaseActivityType"/> code and summary. Activity details serialize with a <c>$type</c> envelope via the standard polymorphic serialization, so implementing classes don't need an explicit <c>Type</c> discriminator marker.
    /// </summary>
    public interface IActivityDetails : ISerializable
    {
        /// <summary>
        /// Gets the <see cref="CaseActivityType"/> code that corresponds to this type of activity detail.
        /// </summary>
        /// <returns>Returns a <see cref="CaseActivityType"/> code.</returns>
        CaseActivityType GetActivityCode();

        /// <summary>
        /// Gets the summary string of the activity detail.
        /// </summary>
        /// <returns>Returns the summary as a <c>string</c>.</returns>
        string GetSummary();
    }
}
