/*
 * Maps page orientations between the app's model and System.Printing, and turns a PrintQueue's
 * status flags into readable text.
 */
using System.Printing;
using System.Text;
using OblaRo.Printing;
using PageOrientation = OblaRo.Models.PageOrientation;

namespace OblaRo.Extensions;

public static class PrintingExtensions
{
	/// <summary>
	/// Every value other than Landscape maps to Portrait.
	/// </summary>
	public static System.Printing.PageOrientation ToWindowsPageOrientation(this PageOrientation o)
	{
		return o == PageOrientation.Landscape ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
	}
	/// <summary>
	/// A null orientation counts as not landscape.
	/// </summary>
	public static bool IsLandscape(this System.Printing.PageOrientation? o)
	{
		return o == System.Printing.PageOrientation.Landscape;
	}
	
	/// <summary>
	/// Adds one line per set condition in a fixed order. For example, a paused queue that is low on
	/// toner yields "Paused." and then "Low on toner.". With no condition set, the result is empty.
	/// </summary>
	public static string Status(this PrintQueue pq)
	{
		var sb = new StringBuilder();
		if (pq.HasPaperProblem) sb.AppendLine("Paper problem.");
		// HasToner is negated, so this line appears when the queue reports no toner.
		if (!pq.HasToner) sb.AppendLine("Out of toner.");
		if (pq.IsDoorOpened) sb.AppendLine("Open door.");
		if (pq.IsInError) sb.AppendLine("Error reported.");
		if (pq.IsNotAvailable) sb.AppendLine("Not available.");
		if (pq.IsOffline) sb.AppendLine("Offline.");
		if (pq.IsOutOfMemory) sb.AppendLine("Out of memory.");
		if (pq.IsOutOfPaper) sb.AppendLine("Out of paper.");
		if (pq.IsOutputBinFull) sb.AppendLine("Full output bin.");
		if (pq.IsPaperJammed) sb.AppendLine("Paper jam.");
		if (pq.IsPaused) sb.AppendLine("Paused.");
		if (pq.IsTonerLow) sb.AppendLine("Low on toner.");
		if (pq.NeedUserIntervention) sb.AppendLine("Needs attention.");
		return sb.ToString();
	}

}
