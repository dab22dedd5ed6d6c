/*
 * Contract for a license backed by a file: the file's path and a load call whose bool result
 * reports the outcome.
 */
namespace OblaRo.Licensing;

public interface IFileLicense
{
    string LicenseFilePath { get; }
    bool LoadFile();
}
