/*
 * Objection report options: a column list and a designation arrangement on top of the shared
 * report type settings, with defaults of stacked arrangement and Xlsx output.
 */
using System;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Text.Json.Serialization;

namespace OblaRo.Settings
{
	public class ObjectionReportSettings : ReportTypeSettings<ObjectionReportSettings>
	{
		private DesignationArrangement _designationArrangement;

		public override void SetDefaults()
		{
			base.SetDefaults();

			DesignationArrangement = DesignationArrangement.Stacked;
			this.FileType = FileType.Xlsx;
		}
		
		/// <summary>
		/// Given the whole ReportSettings, this copies into its ObjectionReportSettings member.
		/// </summary>
		public override void CopyTo(ReportSettings destination, bool deepCopy = false) 
			=> CopyTo(destination.ObjectionReportSettings, deepCopy);

		public override void CopyTo(ObjectionReportSettings destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			if (destination != null)
			{
				// A deep copy clones each column into a new read-only array; otherwise both
				// instances share the same Columns array.
				destination.Columns = deepCopy ?
					this.Columns.SelectClonesToReadOnly(deepCopy: true) :
					this.Columns;

				destination.DesignationArrangement = this.DesignationArrangement;
			}
		}

		/// <summary>
		/// Starts as the empty array, not null.
		/// </summary>
		public IReadOnlyArray<ObjectionReportColumn> Columns
		{
			get;
			set;
		} = ReadOnlyArray<ObjectionReportColumn>.Empty;

		public DesignationArrangement DesignationArrangement
		{
			get { return _designationArrangement; }
			set { Notifier.SetProperty(ref _designationArrangement, value); }
		}
	}
}
