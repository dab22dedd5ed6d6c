namespace OblaRo.IO.Import;

/// <summary>
/// An import that creates media records; its results are read once <see cref="IImport.Import"/>
/// has run.
/// </summary>
public interface IMediaImport : IImport, IMediaImportResult
{
}
