// Stand-in for QuestPDF (not served here): how an image fills its slot.
namespace QuestPDF.Infrastructure;

public enum ImageScaling
{
    /// <summary>Scaled to fit wholly inside the slot, keeping its aspect ratio.</summary>
    FitArea,
}
