/*
 * Carries a file path and status message; Filename is empty for a blank path, and Summary defaults
 * to Message.
 */
namespace OblaRo.IO;

public class FileStatus : IFileStatus {
	public virtual string Summary => Message;
	public string Filename => !string.IsNullOrWhiteSpace(Path) ? System.IO.Path.GetFileName(Path) : string.Empty;
	public string Message { get; set; } = string.Empty;
	public string Path { get; set; } = string.Empty;
}
