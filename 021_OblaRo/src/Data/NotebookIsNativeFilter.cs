using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter on Notebook records to check if the record is a native document type.
	/// </summary>
	public class NotebookIsNativeFilter : NotebookFlagFilter
	{
		/// <summary>
		/// Uses the same exact comparison as the base: true selects Flags equal to IsNative, and
		/// false selects every other flags value.
		/// </summary>
		public NotebookIsNativeFilter(bool isNative = true)
			: base(NotebookFlags.IsNative, isNative)
		{
		}

		public override IRecordFilter Clone()
		{
			return new NotebookIsNativeFilter(IsNative);
		}

		public bool IsNative
		{
			get { return HasFlag; }
			set { HasFlag = value; }
		}
	}
}
