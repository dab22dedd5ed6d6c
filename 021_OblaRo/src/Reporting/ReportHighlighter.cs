using OblaRo.Drawing;
using OblaRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents the information on a highlighter used in a report.
	/// </summary>
	public class ReportHighlighter : ReportElement, IComparable
	{
        // Public constructors

        public ReportHighlighter(Highlighter highlighter, int index)
		{
			Id = highlighter.Id;
			Color = highlighter.Color;
			// Name is taken from the highlighter's Description.
			Name = highlighter.Description;
			Index = index;
		}

        // Public properties

        public int Id { get; }

		public string Name { get; }

		public Color Color { get; }

		public int Index { get; }

        public int CompareTo(object obj)
        {
            // Ordering is by Index. Against null or a non-highlighter, the other side is a null
            // int?, which the default comparer sorts first, so this instance counts as greater.
            return Comparer<int?>.Default.Compare(Index, (obj as ReportHighlighter)?.Index);
        }
	}
}
