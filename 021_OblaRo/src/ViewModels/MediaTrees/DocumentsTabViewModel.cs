/*
 * Builds the Documents tab of the media tree. It starts opened and offers local filters for
 * documents, pages and annotations. Adding a document opens a file browser at the case's documents
 * folder, but only while a case context can be held. FindNodes maps incoming records to existing
 * tree nodes. Documents are found among the tree root's descendants, while pages and treatments
 * are found through their parent document's node.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.ViewModels.MediaTrees;

#pragma warning disable IDE0160

namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDocumentsTabViewModel))]
public class DocumentsTabViewModel : MediaTabViewModelBase<Document>, IDocumentsTabViewModel
{
	public DocumentsTabViewModel(IMediaTreeContext<Document> context)
		: base(context)
	{
		IsOpened = true;

		LocalFilters.AddRange(
		[
			Option.Create("Documents", new RecordSearchFilter(MediaType.Document)),
			Option.Create("Pages", new RecordSearchFilter(MediaType.Page)),
			Option.Create("Annotations", new RecordSearchFilter(MediaType.Annotation))
		]);
	}

	protected override async Task OnAdd()
	{
		// If no case context can be held, the add action does nothing. The context is disposed
		// once the file browser command has finished.
		if (!OblaRoContext.Case.TryHold(out var caseContext))
			return;

		using (caseContext)
			await Commands.ShowFileBrowser.Execute(
				caseContext.CasePaths.DocumentsFolder);
	}

	protected override IReadOnlyArray<ITreeRecordViewModel> FindNodes(
		IReadOnlyArray<IRecord> records)
	{
		// Duplicates are removed by equivalence first, so the same record given twice yields its
		// node only once in each result group.
		records = records.DistinctByEquivalence().ToReadOnly();

		var docs = records.ToReadOnlyWhereOfType<Document>();
		var pages = records.ToReadOnlyWhereOfType<Page>();
		var treatments = records.ToReadOnlyWhereOfType<Treatment>();
		// The result slots are fixed: 0 for documents, 1 for pages and 2 for treatments. A slot
		// stays empty when no records of that type were given, and records of any other type are
		// ignored.
		var res = new IReadOnlyArray<ITreeRecordViewModel>[]
		{
			ReadOnlyArray<ITreeRecordViewModel>.Empty,
			ReadOnlyArray<ITreeRecordViewModel>.Empty,
			ReadOnlyArray<ITreeRecordViewModel>.Empty
		};

		if (docs.Any())
			res[0] = TreeRoot.FindChildren<ITreeRecordViewModel>(c => docs.ContainsEquivalent(c.Item as Document));

		if (pages.Any())
		{
			var pageNodes = new List<ITreeRecordViewModel>();
			// Pages are located through their parents. Parent documents are collected without
			// nulls or duplicates, then resolved by a recursive FindNodes call. For example, pages
			// p1 and p2 of document D and p3 of document E give the parent list [D, E], and D's
			// children are then narrowed to the nodes for p1 and p2.
			var pageDocs = pages
				.Select(p => p.Parent)
				.WhereNotNull()
				.DistinctByEquivalence()
				.ToReadOnly();
			foreach (var node in FindNodes(pageDocs))
			{
				// Only parent nodes that already have children are searched, so a page whose
				// parent node has no children yields no node.
				if (node.HasChildren)
				{
					var children = pages.Where(i => i.Parent?.IsEquivalent(node.Item) ?? false).ToReadOnly();

					pageNodes.AddRange(
						node.Children.Where(c => children.Any(i => IsNodeForRecord(i, c))));
				}
			}
			res[1] = pageNodes.AsReadOnlyArray();
		}

		if (treatments.Any())
		{
			var treatmentNodes = new List<ITreeRecordViewModel>();
			// Treatments follow the same parent-first lookup as pages and fill slot 2.
			var treatDocs = treatments
				.Select(p => p.Parent)
				.WhereNotNull()
				.DistinctByEquivalence()
				.ToReadOnly();
			foreach (var node in FindNodes(treatDocs))
			{
				if (node.HasChildren)
				{
					var children = treatments.Where(i => i.Parent?.IsEquivalent(node.Item) ?? false).ToReadOnly();

					treatmentNodes.AddRange(
						node.Children.Where(c => children.Any(i => IsNodeForRecord(i, c))));
				}
			}
			res[2] = treatmentNodes.AsReadOnlyArray();
		}

		return new CompositeReadOnlyArray<ITreeRecordViewModel>(res, true);
	}
}
