namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents a grouping of elements for a report item.
	/// </summary>
	public class ReportElement : ObservableObject
	{
	}
}
