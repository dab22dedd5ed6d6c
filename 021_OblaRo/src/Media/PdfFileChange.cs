/*
 * Internal kinds of PDF file change; None is zero, the default for an unset value.
 */
namespace OblaRo.Media;

internal enum PdfFileChange
{
    None = 0,
    Content,
    PagesAdded,
    PagesRemoved,
}
