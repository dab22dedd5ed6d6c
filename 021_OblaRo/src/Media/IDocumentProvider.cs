/*
 * Hands out document and page wrappers for Word, PDF, TIFF and image files. PDF documents come in
 * editable and imageable forms, each with a doNotCache switch, and each page getter takes either a
 * path or an already opened document. Page records map to imageable or stampable files, and
 * CreateImage builds image media from parameters.
 */
using OblaRo.Models;

namespace OblaRo.Media;

public interface IDocumentProvider
{
    IWordDocument GetWordDocument(string path);
    IEditablePdfDocument GetEditablePdfDocument(string path, bool doNotCache = false);
    IImageablePdfDocument GetImageablePdfDocument(string path, bool doNotCache = false);
    IEditablePdfPage GetEditablePdfPage(string path, int pageNumber);
    IEditablePdfPage GetEditablePdfPage(IEditablePdfDocument document, int pageNumber);
    IImageablePdfPage GetImageablePdfPage(string path, int pageNumber);
    IImageablePdfPage GetImageablePdfPage(IImageablePdfDocument document, int pageNumber);
    ITiffPage GetTiffPage(string path);
    IImageFile GetImageFile(string path);
    IImageableFile GetImageableFile(Page page);
    IStampableFile GetStampableFile(Page page);
    IImageMedia CreateImage(IImageParameters parameters);
}
