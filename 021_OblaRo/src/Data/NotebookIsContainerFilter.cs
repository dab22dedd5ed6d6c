using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter on Notebook records to check if the record is a container type.
	/// </summary>
	public class NotebookIsContainerFilter : NotebookFlagFilter
	{
		/// <summary>
		/// A container is a notebook whose Flags equal NotebookFlags.None, because the base filter
		/// compares the whole flags value rather than single bits.
		/// </summary>
		public NotebookIsContainerFilter(bool isContainer = true)
			: base(NotebookFlags.None, isContainer)
		{
		}

		public override IRecordFilter Clone()
		{
			return new NotebookIsContainerFilter(IsContainer);
		}

		public bool IsContainer
		{
			get { return HasFlag; }
			set { HasFlag = value; }
		}
	}
}
