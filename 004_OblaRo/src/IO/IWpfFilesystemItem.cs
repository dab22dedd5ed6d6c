namespace OblaRo.IO;

/// <summary>
/// A filesystem item of the WPF programs.
/// </summary>
public interface IWpfFilesystemItem : IFilesystemItem
{
}
