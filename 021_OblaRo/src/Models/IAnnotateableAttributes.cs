namespace OblaRo.Models
{
    /// <summary>
    /// Some record types (e.g., L3/L4Media) can be annotated via the annotation mechanism (is a concept).
    /// </summary>
    public interface IAnnotateableAttributes : IMediaAttributes
    {
        /// <summary>
        /// Gets or sets the number of degrees clockwise of rotation.
        /// </summary>
        float RotationDegrees { get; set; }
    }
}
