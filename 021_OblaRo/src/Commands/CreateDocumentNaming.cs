using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Commands
{
	/// <summary>
	/// Shared naming logic for document creation.
	/// Provides default document-name resolution, page name reading, and batch
	/// rename application.
	/// </summary>
	public class CreateDocumentNaming
	{
		/// <summary>
		/// Derives the default document name from the source <paramref name="records"/>.
		/// Returns the unique source-document name when there is exactly one (or all
		/// records share a source); otherwise a comma-separated list of unique source
		/// document names.
		/// </summary>
		public static string GetDefaultDocumentName(IEnumerable<ICaseRecord> records)
		{
			string name = string.Empty;
			List<string> listOfNames = new List<string>();

			foreach (ICaseRecord crecord in records) {
				Document sourceDocument = GetSourceDocument(crecord);
				if (sourceDocument != null) {
					string sourceName = sourceDocument.Name;
					// The first occurrence wins, so names keep the order of the records; for
					// example sources A, B, A give "A, B". Blank names are dropped so they cannot
					// add empty entries.
					if (!string.IsNullOrWhiteSpace(sourceName) && !listOfNames.Contains(sourceName))
						listOfNames.Add(sourceName);
				}
			}

			IReadOnlyArray<string> listOfNamesArray = ReadOnlyArray.ToReadOnly(listOfNames);
			if (listOfNamesArray.Count == 1) {
				name = listOfNamesArray[0];
			}
			else if (listOfNamesArray.Count > 1) {
				for (int i = 0; i < listOfNamesArray.Count - 1; ++i)
					name += listOfNamesArray[i] + ", ";
				name += listOfNamesArray[listOfNamesArray.Count - 1];
			}

			// An empty string is returned when no record has a non-blank source name.
			return name;
		}

		/// <summary>
		/// Reads the current display <see cref="PageNaming"/> values from
		/// <paramref name="recordsForPages"/>.
		/// The result is index-aligned with the input.
		/// </summary>
		public static IReadOnlyArray<PageNaming> GetPageNames(IReadOnlyList<IMediaRecord> recordsForPages)
		{
			List<PageNaming> pageNames = new List<PageNaming>();
			foreach (IMediaRecord rec in recordsForPages) {
				// Every input record adds exactly one entry, with (null, null) for other types, so
				// the result stays index-aligned and Apply skips those positions.
				if (rec is Page source)
					pageNames.Add(new PageNaming(source.Name, source.BatesNumber));
				else if (rec is Treatment treatment)
					pageNames.Add(new PageNaming(treatment.Name, treatment.Parent?.BatesNumber));
				else
					pageNames.Add(new PageNaming(null, null));
			}
			return ReadOnlyArray.ToReadOnly(pageNames);
		}

		/// <summary>
		/// Applies the supplied document/page rename values onto an already-materialized
		/// <paramref name="document"/> and its children, in their child-array order.
		/// Returns a read-only array of the records that were actually modified
		/// (so callers can save them to the database).
		/// </summary>
		/// <remarks>
		/// Values are paired with <c>document.Children</c> positionally; pass
		/// page names in the same order produced by <c>GetPageNames</c>. Entries
		/// whose name and Bates number are both empty / whitespace are skipped,
		/// leaving the default page numbering in place. If <paramref name="pages"/>
		/// has more entries than the document has children, the extras are ignored.
		/// If there are fewer, the remainder keeps default naming.
		/// </remarks>
		public static IReadOnlyArray<IRecord> Apply(Document document, string documentName,
			IReadOnlyList<PageNaming> pages)
		{
			List<IRecord> modified = new List<IRecord>();

			// A blank name leaves the document unchanged and out of the modified list.
			if (!string.IsNullOrWhiteSpace(documentName)) {
				document.Name = documentName.Trim();
				modified.Add(document);
			}

			IReadOnlyArray<Page> children = document.Children.ReadOnly;
			int pageNamesCount = pages.Count;
			int childrenCount = children.Count;
			int iterCount = childrenCount;
			// The loop runs to the shorter of the two lengths, so neither list is indexed past its
			// end.
			if (pageNamesCount < childrenCount)
				iterCount = pageNamesCount;

			for (int i = 0; i < iterCount; ++i) {
				PageNaming pn = pages[i];
				if (!string.IsNullOrWhiteSpace(pn.Name) || !string.IsNullOrWhiteSpace(pn.BatesNumber)) {
					// Both fields are overwritten together, so a blank or null name clears the
					// page's existing name when only the Bates number was supplied, and vice
					// versa.
					children[i].Name = pn.Name?.Trim();
					children[i].BatesNumber = pn.BatesNumber?.Trim();
					modified.Add(children[i]);
				}
			}

			return ReadOnlyArray.ToReadOnly(modified);
		}

		private static Document GetSourceDocument(ICaseRecord record)
		{
			switch (record) {
				case Document docRecord:
					return docRecord;
				case Page pageRecord:
					return pageRecord.Parent;
				case Treatment treatmentRecord:
					// A treatment reaches its document through its parent page; either link being
					// null yields no source.
					return treatmentRecord.Parent?.Parent;
				case Notebook notebookRecord:
					if (notebookRecord.Attachment is Document attDoc)
						return attDoc;
					return null;
			}
			// Record types not matched above contribute no name.
			return null;
		}

		/// <summary>
		/// Per-page name/Bates tuple.
		/// </summary>
		public readonly record struct PageNaming(string Name, string BatesNumber);
	}
}
