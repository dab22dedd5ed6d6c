/*
 * Abstract base for objection and counter-lines report columns. It holds the fixed column type,
 * plus a header and a placeholder flag that raise change notifications through Notifier. CopyTo
 * copies only those two settings, and Create builds the concrete column that matches a type.
 */
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Reporting;
using System;

namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents a column in objections and counter lines report output.
	/// </summary>
	public abstract class ObjectionReportColumn : ConstructibleBase<ObjectionReportColumn>
	{
        // Public properties

        public ObjectionReportColumnType Type { get; }

        public string Header
		{
			get => _header;
			set => Notifier.SetProperty(ref _header, value);
		}

		public bool IsPlaceholder
		{
			get => _isPlaceholder;
			set => Notifier.SetProperty(ref _isPlaceholder, value);
		}

        protected ObjectionReportColumn(ObjectionReportColumnType type)
		{
			// The header starts as the enum name of the type, such as Counters, until a caller
			// sets it.
			Header = type.ToString();
			Type = type;
		}

        public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
        {
	        destination.Header = Header;
	        destination.IsPlaceholder = IsPlaceholder;
        }

        public static ObjectionReportColumn Create(ObjectionReportColumnType type)
        {
	        // Any value other than the five handled types throws ArgumentOutOfRangeException.
	        return type switch
	        {
		        ObjectionReportColumnType.Designations => new DesignationsColumn(),
		        ObjectionReportColumnType.Counters => new CountersColumn(),
		        ObjectionReportColumnType.Objections => new ObjectionsColumn(),
		        ObjectionReportColumnType.Responses => new ResponsesColumn(),
		        ObjectionReportColumnType.Rulings => new RulingsColumn(),
		        _ => throw new ArgumentOutOfRangeException(nameof(type))
	        };
        }

		// Private data members

		private string _header;
		private bool _isPlaceholder;
	}
}
