/*
 * Objection column settings built on ObjectionsColumnBase. It adds a designation position, the
 * index of the column being objected to, and whether duplicate objections are allowed, and it sets
 * default plaintiff and defendant formats.
 */
namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents settings for constructing a report column from objections.
	/// </summary>
	public class ObjectionsColumn : ObjectionsColumnBase
	{
		// Public properties

		public DesignationPosition Position
		{
			get => _position;
			set => Notifier.SetProperty(ref _position, value);
		}

		public int ObjectingToColumnIndex
		{
			get => _objectionTo;
			set => Notifier.SetProperty(ref _objectionTo, value);
		}

		public bool AllowDuplicateObjections
		{
			get => _allowDuplicaetObjections;
			set => Notifier.SetProperty(ref _allowDuplicaetObjections, value);
		}

		public static string DefaultFormatPlaintiff =>
			$"Re: [<{ObjectionReportFieldType.ObjectionToPgLnRange}>]{Str.Nl}" +
			$"Pltf Obj <{ObjectionReportFieldType.Objection}>";

		public static string DefaultFormatDefendant =>
			$"Re: [<{ObjectionReportFieldType.ObjectionToPgLnRange}>]{Str.Nl}" +
			$"Def Obj <{ObjectionReportFieldType.Objection}>";

		public ObjectionsColumn()
			: base(ObjectionReportColumnType.Objections)
		{
			// Each default format puts the objected-to page-line range on the first line and the
			// party-labelled objection text on the second, joined by Str.Nl.
			PlaintiffFormat = DefaultFormatPlaintiff;
			DefendantFormat = DefaultFormatDefendant;
			// Duplicates are allowed by default, so a freshly created or CloneEmpty column also
			// allows them.
			AllowDuplicateObjections = true;
		}

		public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			// The base settings are copied first; these three values transfer only when the
			// destination is itself an ObjectionsColumn.
			if (destination is ObjectionsColumn column)
			{
				column.Position = Position;
				column.ObjectingToColumnIndex = ObjectingToColumnIndex;
				column.AllowDuplicateObjections = AllowDuplicateObjections;
			}
		}

		public override ObjectionReportColumn CloneEmpty()
		{
			return new ObjectionsColumn();
		}

		// Private data members

		private DesignationPosition _position;
		private bool _allowDuplicaetObjections;
		/// <summary>
		/// Starts at -1 rather than the int default of 0, so new and CloneEmpty columns also hold
		/// -1.
		/// </summary>
		private int _objectionTo = -1;
	}
}
