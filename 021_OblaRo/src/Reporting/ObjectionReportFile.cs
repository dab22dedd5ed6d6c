using OblaRo.IO;

namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents a report data file.
	/// </summary>
	public class ObjectionReportFile : TextFile
	{
		// Public constructors

		public ObjectionReportFile(string path, IFileManager fileManager)
			: base(path, fileManager)
		{
		}

		// Public properties

		public string Pattern { get; set; }
	}
}
