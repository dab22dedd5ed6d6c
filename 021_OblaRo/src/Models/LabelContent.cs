/*
 * Choices for what a label shows: nothing, an identifier, a page number, or date and time.
 */
namespace OblaRo.Models
{
    public enum LabelContent
    {
        Empty,

        Barcode,

        BatesNumber,

        Id,

        Name,

        PageNumber,

        SourceId,

        CaseName,

        Date,

        Time,
        
        DateTime,
    }
}
