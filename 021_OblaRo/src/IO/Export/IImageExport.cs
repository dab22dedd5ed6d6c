namespace OblaRo.IO.Export;

/// <summary>
/// An export that writes images, so its batch needs the export context's image writer.
/// </summary>
public interface IImageExport : IExportToFile
{
}
