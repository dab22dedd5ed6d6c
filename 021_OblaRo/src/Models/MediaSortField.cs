/*
 * Fields media can be sorted by; Text is the zero default.
 */
namespace OblaRo.Models
{
    public enum MediaSortField
    {
        Text,

        Created,

        Modified,

        DisplayOrder,

        TreePosition,

        Barcode,

        Name,

        AdmittedDate,
    }
}
