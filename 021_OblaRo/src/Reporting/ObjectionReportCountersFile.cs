/*
 * A report data file whose constructor sets a regular-expression pattern with named groups for
 * counter and affirmative page and line numbers.
 */
using OblaRo.IO;

namespace OblaRo.Reporting
{
	public class ObjectionReportCountersFile : ObjectionReportFile
	{
		// Public constructors

		public ObjectionReportCountersFile(string path, IFileManager fileManager)
			: base(path, fileManager)
		{
			Pattern = @"\[[0-9/ :APM]+\].+\D+(?<counterBeginPage>\d+)\D+(?<counterBeginLine>\d+)\D+(?<counterEndLine>\d+)\D*[\r\n]+\D+(?<aaffirmativeBeginPage>\d+)\D+(?<affirmativeBeginLine>\d+)\D+(?<affirmativeEndPage>\d+)\D+(?<affirmativeEndLine>\d+)[\r\n]+";
		}
	}
}
