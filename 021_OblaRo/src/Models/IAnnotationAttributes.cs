/*
 * Annotation attributes holding a pane-lock flag plus optional arrays of database IDs for shared
 * treatments and clips, either of which may be null.
 */
namespace OblaRo.Models
{
    public interface IAnnotationAttributes : IMediaAttributes
    {
        bool IsPaneContentLocked { get; set; }

        DatabaseId[]? SharedTreatments { get; set; }

        DatabaseId[]? SharedClips { get; set; }
    }
}
