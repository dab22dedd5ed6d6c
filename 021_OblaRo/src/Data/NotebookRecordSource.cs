/*
 * Root record source for notebooks, which nest inside other notebooks. By default it shows
 * top-level containers, or all notebooks when descendants are wanted. It rewrites a self-parented
 * record as a root record.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System.Data;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a root record source for notebooks.
	/// </summary>
	public class NotebookRecordSource : RecordSource<Notebook, Notebook>
	{
		public NotebookRecordSource(IDataContext dataContext)
			: base(RecordSourceLocation.Notebooks, dataContext.CreateFieldsInfo<Notebook>(true), dataContext)
		{
			// Notebooks are children of notebooks, so this source is its own parent source.
			ParentRecordSource = this;
		}

		public override IRecordFilter GetDefaultFilter(bool includeDescendantFilters, out IReadOnlyArray<RecordSearchFilter> searchFilters)
		{
			if(includeDescendantFilters)
			{
				searchFilters = RecordSearchFilter.ForAnyNotebook();
				// With descendants, every notebook with a primary key above 0 matches, along with
				// a search filter for any notebook.
				return new PrimaryKeyInequalityFilter(0, ComparisonOperator.GreaterThan);
			}

			// Without descendants, only notebooks whose parent id is 0 match. The search filter
			// asks for container notebooks.
			searchFilters = ReadOnlyArray.AsReadOnlyArrayOf<RecordSearchFilter>(new RecordSearchFilter(null, null, null, null, RecordSearchNotebookType.Container, true));
			return new ParentKeyFilter(this, 0);
		}

		public override IRecordOrder? GetDefaultOrder()
		{
			return RecordOrder.ByDisplayOrder(false);
		}

		public override Notebook CreateRecord(IDataRecord data)
		{
			var record = base.CreateRecord(data);

			// A row naming itself as its parent gets ParentId 0. That is the parent id the default
			// top-level filter matches on, so such a row shows as top-level.
			if(record.ParentId == record.AutoId)
			{
				record.ParentId = 0;
			}

			return record;
		}

		protected override Notebook CreateRecordInstance(IDataRecord data)
		{
			// The row's values are not read here; every row yields a plain Notebook.
			return new Notebook(DataContext);
		}
	}
}
