/*
 * Exception types for PDF read failures. PdfException wraps the underlying error, and two subtypes
 * separate unsupported formats from protected files, so callers can catch each case on its own.
 */
namespace OblaRo.Media;

public class PdfFormatUnsupportedException : PdfException
{
    public PdfFormatUnsupportedException(string message, Exception inner) : base(message, inner) { }

    public PdfFormatUnsupportedException(Exception inner) : base("Unsupported PDF format", inner) { }
}

public class PdfEncryptionUnsupportedException : PdfException
{
    public PdfEncryptionUnsupportedException(string message, Exception inner) : base(message, inner) { }

    public PdfEncryptionUnsupportedException(Exception inner) : base("PDF is protected", inner) { }
}

public class PdfException : Exception
{
    public PdfException(string message, Exception inner) : base(message, inner) { }

    public PdfException(Exception inner) : base("An error reading PDF", inner) { }
}
