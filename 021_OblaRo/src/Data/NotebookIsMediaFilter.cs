using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter on Notebook records to check if the record is a media type.
	/// </summary>
	public class NotebookIsMediaFilter : NotebookFlagFilter
	{
		/// <summary>
		/// Matches notebooks whose Flags equal IsMedia exactly. A notebook with further flags set
		/// does not match.
		/// </summary>
		public NotebookIsMediaFilter(bool isMedia = true)
			: base(NotebookFlags.IsMedia, isMedia)
		{
		}

		public override IRecordFilter Clone()
		{
			return new NotebookIsMediaFilter(IsMedia);
		}

		public bool IsMedia
		{
			get { return HasFlag; }
			set { HasFlag = value; }
		}
	}
}
