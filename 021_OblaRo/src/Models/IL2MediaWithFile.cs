namespace OblaRo.Models
{
    /// <summary>
    /// While the interface does not require the member in question, implementations
    /// will implement <c>GetChildType()</c> to return <c>typeof(IL3Media)</c>.
    /// </summary>
    public interface IL2MediaWithFile : IL2Media, IMediaRecordWithFile
    {
        /// <summary>
        /// Hides IL2Media.Filename with new, in the same way IL1MediaWithFile does.
        /// </summary>
        new string? Filename { get; set; }
    }
}
