// Stand-in for the SoftwareKey SDK (not served here): only the members OblaRo calls.
namespace com.softwarekey.Client.Licensing;

/// <summary>
/// An error number, with the server's extended error number where one was given.
/// </summary>
public class LicenseError
{
    /// <summary>The licence server could not be reached.</summary>
    public const int ServerInaccessible = 9101;

    /// <summary>No licence content could be read; this stand-in reads none.</summary>
    public const int LicenseNotLoaded = 9200;

    /// <summary>A system check refused the licence.</summary>
    public const int ValidationFailed = 9300;

    public LicenseError(int errorNumber) : this(errorNumber, 0)
    {
    }

    public LicenseError(int errorNumber, int extendedErrorNumber)
    {
        ErrorNumber = errorNumber;
        ExtendedErrorNumber = extendedErrorNumber;
    }

    public LicenseError(int errorNumber, Exception exception) : this(errorNumber, 0)
    {
        Exception = exception;
    }

    public int ErrorNumber { get; }

    public int ExtendedErrorNumber { get; }

    public Exception? Exception { get; }

    public override string ToString() => ExtendedErrorNumber > 0 ? $"{ErrorNumber}-{ExtendedErrorNumber}" : ErrorNumber.ToString();
}
