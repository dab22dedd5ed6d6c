using OblaRo.Settings;
using OblaRo.IO;

namespace OblaRo.Reporting
{
	public class ReportCoverPageOptions
	{
		// Public properties

		public string Id { get; set; }

		public string Title { get; set; }

		public string Subtitle { get; set; }

		public bool IncludeCoverPage { get; set; }

		public string Date { get; set; }
	}

	/// <summary>
	/// ReportContext disposes every report it builds once output ends, including after a failure.
	/// </summary>
	public abstract class Report : Disposable
	{
		// Public constructors

		protected Report(IPaths paths)
		{
			Paths = paths;
		}

		// Public properties

		public string FilenameWithoutExtension { get; set; }

		/// <summary>
		/// Gets or sets the name of the report to be displayed on the report cover.
		/// </summary>
        public string ReportName { get; set; }

        public ReportStyle Style { get; set; }

		public ReportCoverPageOptions CoverPage { get; set; }

		public float MaxPerceivedTextLightness { get; set; } = 1.0f;

        public IPaths Paths { get; }
    }
}
