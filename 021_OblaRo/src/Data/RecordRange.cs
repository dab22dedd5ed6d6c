/*
 * Describes which records a query returns: an optional filter and order, plus a window given by
 * Skip and MaxCount. Each convenience constructor turns its arguments into a RangeI. The main
 * constructor splits that range into Skip (its Begin) and MaxCount (its Length), or sets no limit
 * when no range is given. Clone copies all settings and clones the filter and order only on a deep
 * copy.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using System;


namespace OblaRo.Data
{
	///<summary>
	/// Efines a collection of records returned in response to a query.
	///</summary>
	///<remarks>
	/// A RecordSearch object defines a search query corresponding to a index
	/// or collection of records.
	///</remarks>
	public class RecordRange : IRecordRange
	{
		#region ctor
		public RecordRange(int? maxCount = null) :
			this(null, null, CreateRange(maxCount))
		{ }

		public RecordRange(IRecordFilter filter, int? maxCount = null) :
			this(filter, null, CreateRange(maxCount))
		{ }

		public RecordRange(RangeI recordRange) :
			this(null, null, recordRange)
		{ }

		public RecordRange(IRecordFilter filter, RangeI recordRange) :
			this(filter, null, recordRange)
		{ }
        #endregion

        #region runtime properties
        public int MaxCount { get; set; } = int.MaxValue;

		#endregion

		#region methods
		public RecordRange(IRecordFilter filter, IRecordOrder order, RangeI? range = null)
		{
			Filter = filter;
			Order = order;
			MaxCount = range.HasValue ? range.Value.Length : Int32.MaxValue;
			Skip = range.HasValue ? range.Value.Begin : 0;
		}
		/// <summary>
		/// Starts from the parameterless constructor, but the initializer overwrites every property
		/// that constructor set, so the clone's window comes only from this instance.
		/// </summary>
		public RecordRange Clone(bool deepCopy = false) =>
			new RecordRange()
			{
				Filter = deepCopy ? Filter?.Clone() : Filter,
				Order = deepCopy ? Order?.Clone() : Order,
				ExpectedCount = ExpectedCount,
				MaxCount = MaxCount,
				Skip = Skip,
				IsLongRunning = IsLongRunning
			};

		/// <summary>
		/// Builds an inclusive range starting at 0: null gives 0 to int.MaxValue, 0 gives
		/// RangeI.Empty, and 5 gives 0 to 4.
		/// </summary>
		private static RangeI CreateRange(int? maxCount)
		{
			if (maxCount == 0)
				return RangeI.Empty;
			if (!maxCount.HasValue)
				return new RangeI(0, int.MaxValue);
			return new RangeI(0, maxCount.Value - 1);
		}
		#endregion

		#region interface properties

		public IRecordFilter Filter
		{ get; set; }

		public IRecordOrder Order
		{ get; set; }

		public int ExpectedCount
		{ get; set; }

		public int Skip
		{ get; set; }

		public bool HasFilter => Filter != null;
		public bool HasOrder => Order != null;
		/// <summary>
		/// Negative values and int.MaxValue both count as no limit.
		/// </summary>
		public bool HasMaxCount => MaxCount < int.MaxValue && MaxCount >= 0;
		public bool IsLongRunning
		{ get; set; }
		#endregion

		#region static properties

		public static IRecordRange Default { get; } = new RecordRange();
		public static IRecordRange First { get; } = new RecordRange(1);
		#endregion
	}

}
