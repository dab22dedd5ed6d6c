/*
 * Report data file for objections; it only forwards the path and file manager.
 */
using OblaRo.IO;

namespace OblaRo.Reporting
{
	public class ObjectionReportObjectionsFile : ObjectionReportFile
	{
		// Public constructors

		public ObjectionReportObjectionsFile(string path, IFileManager fileManager)
			: base(path, fileManager)
		{
		}
	}
}
