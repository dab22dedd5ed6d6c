/*
 * Carries the settings of a record search: query text, match level, filters, result window and the
 * admitted-media flag. RecordSearchResult holds the database ids of one match, which are a media
 * id plus optional scene and link ids.
 */
using System;
using System.Collections.Generic;
using OblaRo.Models;

namespace OblaRo.Data
{

    public class RecordSearchResult
    {
        public RecordSearchResult(
            DatabaseId mediaDbId,
            DatabaseId? sceneDbId = null,
            DatabaseId? linkDbId = null)
        {
            MediaDatabaseId = mediaDbId;
            SceneDatabaseId = sceneDbId;
            LinkDatabaseId = linkDbId;
        }

        public DatabaseId MediaDatabaseId { get; }

        public DatabaseId? SceneDatabaseId { get; }

        public DatabaseId? LinkDatabaseId { get; }
    }
    

	public class RecordSearchOptions : IRecordSearchOptions
    {
        /// <summary>
        /// Copies each property from another options object; Filters gets the same list reference,
        /// not a new list.
        /// </summary>
        public RecordSearchOptions(IRecordSearchOptions options)
        {
            Query = options.Query;
            Filters = options.Filters;
            ResultRange = options.ResultRange;
            AdmittedMediaOnly = options.AdmittedMediaOnly;
            QueryMatchLevel = options.QueryMatchLevel;
        }

		/// <summary>
		/// maxCount becomes an inclusive end, so 10 gives RangeI(0, 9) and the default gives
		/// RangeI(0, int.MaxValue - 1).
		/// </summary>
		public RecordSearchOptions(IReadOnlyList<RecordSearchFilter> filters = null, int maxCount = int.MaxValue) :
			this(filters, new RangeI(0, maxCount - 1))
		{ }

        public RecordSearchOptions(IReadOnlyList<RecordSearchFilter> filters, RangeI? resultRange)
        {
            // Null filters become an empty array and a null range becomes 0 to int.MaxValue.
            Filters = filters ?? Array.Empty<RecordSearchFilter>();
            ResultRange = resultRange ?? new RangeI(0, int.MaxValue);
        }

        public string Query { get; set; }

        public RecordSearchQueryMatchLevel QueryMatchLevel { get; set; }

        public IReadOnlyList<RecordSearchFilter> Filters { get; set; }

        public RangeI ResultRange { get; set; }

        public bool AdmittedMediaOnly { get; set; }
    }
}
