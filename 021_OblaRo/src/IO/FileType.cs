/*
 * File formats with fixed numeric values; Unknown is zero and therefore the default.
 */
namespace OblaRo.IO;

public enum FileType
{
    Unknown = 0,
    Docx = 1,
    Mdb = 2,
    Pdf = 3,
    Txt = 4,
    Xlsx = 5,
    Xml = 6,
    Png = 7,
    Pptx = 8
}
