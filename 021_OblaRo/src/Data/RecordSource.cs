using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Data
{
	public static class RecordSourceLocations
	{
		/// <summary>
		/// Lists every RecordSourceLocation value, built once when the type initializes.
		/// </summary>
		public static IReadOnlyList<RecordSourceLocation> All {get;} =
			Enum.GetValues(typeof(RecordSourceLocation)).Cast<RecordSourceLocation>().ToReadOnly();
	}

	///<summary>
	///A RecordSoure represents a logical collection of records from a location
	///available in a database.  The DataTable class is normally used for this implementation,
	/// but other implementations can be used to provide a list of records generated dynamically,
	/// or queried from a serializable data source where a table-layout may not be available.
	///
	/// NOTE:  NO SERVICES!  A RecordSource should JUST BE A DATA SERIALIZER
	///  no injected services except the source location, field names, and serialization functions
	///</summary>
	public class RecordSource<TRecord> : RecordSourceBase<TRecord>
        where TRecord : class, IRecord
	{
        /// <summary>
        /// Location becomes the enum member's name, so renaming a member changes the source
        /// location.
        /// </summary>
        public RecordSource(RecordSourceLocation sourceTable, IDataContext dataContext) :
            this(sourceTable.ToString(), dataContext)
        { }

        /// <summary>
        /// The field info is derived from TRecord by the data context instead of being passed in.
        /// </summary>
        public RecordSource(string sourceTable, IDataContext dataContext) :
            base(sourceTable, dataContext.CreateFieldsInfo<TRecord>(false), dataContext)
        { }
    }

    public abstract class RecordSource<TRecord, TParent> : RecordSourceBase<TRecord, TParent>
        where TRecord : class, IChildRecord
        where TParent : class, IParentRecord
    {
        protected RecordSource(
            IRecordSource<TParent> parentRecordSource,
            RecordSourceLocation sourceTable,
            DataFieldsInfo fieldInfo,
            IDataContext dataContext) :
            base(parentRecordSource, sourceTable, fieldInfo, dataContext)
        { }

        /// <summary>
        /// ParentRecordSource stays null with this constructor.
        /// </summary>
        protected RecordSource(
            RecordSourceLocation sourceTable,
            DataFieldsInfo fieldInfo,
            IDataContext dataContext) :
            base(sourceTable, fieldInfo, dataContext)
        { }
    }
}
