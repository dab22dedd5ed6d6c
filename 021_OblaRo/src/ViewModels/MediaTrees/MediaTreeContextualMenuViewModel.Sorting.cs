/*
 * Context-menu actions on a media tree that reorder the children of selected records and save the
 * new order, plus helpers that place records under a notebook. Each sort gets the selected
 * records, takes a hold on the open case and returns quietly if there is none, then replaces each
 * parent's child list with a sorted copy. It then renumbers DisplayOrder to match the new
 * positions, writes the children through a read-write repository and commits once at the end. A
 * separate action gathers the selected designation scenes and hands them to a transcript operation
 * that builds a new designation script.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.MediaTrees
{
	public partial class MediaTreeContextualMenuViewModel :
		ContextualMenuViewModel,
		IMediaTreeContextualMenuViewModel
	{
		public async Task CreateNewDesignationScriptFromSelected()
		{
			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return;

			using (caseContext)
			{
				// A notebook stands in for its attachment, so a notebook wrapping a script or
				// scene is handled as that script or scene. Notebooks with no attachment are
				// dropped by WhereNotNull.
				var selected = Target.TreeItems.SelectedDescendants
					.Select(d => d.Item is Notebook notebook ? notebook.Attachment : d.Item)
					.WhereNotNull()
					.ToReadOnly();

				// The Children of these scripts are read below, so scripts whose children are not
				// yet loaded are loaded first in one batch read.
				var scriptsToLoad = selected
					.OfType<DesignationScript>()
					.Where(d => !d.HasLoadedChildren)
					.ToReadOnly();

				if (scriptsToLoad.Count > 0)
				{
					await caseContext.Repository.Read(r => r.LoadChildren(scriptsToLoad));
				}

				// Directly selected scenes come first, then the children of each selected script.
				// Concat keeps duplicates, so a scene selected both on its own and through its
				// script appears twice.
				var scenesToMerge = selected
					.OfType<DesignationScene>()
					.Concat(selected.OfType<DesignationScript>().SelectMany(r => r.Children))
					.ToReadOnly();

				using var token = TranscriptToolkit.CreateDesignationListOp.CreateToken(caseContext);

				await token.Run(
					scenesToMerge,
					(i, s) => TranscriptToolkit.CreateNewDesignationScript(i, s)
					);
			}
		}

		public async Task SortChildrenByName()
		{
			var parents = await GetSelectedRecords<IParentRecord>(true);
			if (parents.Count == 0)
				return;

			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return;

			using (caseContext)
			{
				using (parents.BeginNotifySuspensionScopeOnEach())
				{
					// Only the first parent decides the branch. If it is a media record, every
					// parent is sorted by child name. Otherwise every parent's children are read
					// as notebooks.
					if (parents[0] is IMediaRecord)
					{
						using (var repo = await caseContext.Repository.OpenReadWrite())
						{
							foreach (var mediaParent in parents)
							{
								// DisplayOrder breaks ties, so children with equal names keep
								// their previous relative order.
								var sortedChildren = mediaParent.Children
									.ReadOnly.OfType<IChildRecord>()
									.OrderBy(c => c.Name)
									.ThenBy(s => s.DisplayOrder)
									.ToReadOnly();

								mediaParent.Children.SetItems(sortedChildren);

								// Renumbering must follow SetItems so the DisplayOrder values
								// saved by Update match the new list positions.
								mediaParent.Children
									.ReassignDisplayOrder()
									.ToReadOnly();

								await repo.Update(sortedChildren);
							}

							await repo.CommitChanges();
						}
					}
					else
					{
						using (var notebookRepo = await caseContext.Repository.OpenReadWrite())
						{
							foreach (var parent in parents)
							{
								var allChildren = parent.Children
									.ReadOnly.OfType<Notebook>().ToReadOnly();

								// Notebooks are split into three groups that are joined below:
								// attached notebooks sorted by attachment name, then native
								// notebooks sorted by file name, then plain notebooks sorted by
								// their own name. Example: plain "b", native "a.pdf" and one
								// attached to "Zeta" end up ordered Zeta, a.pdf, b.
								var notebooksWithNoAttachment = allChildren
									.Where(c => !c.IsAttachmentRequired && !c.IsNative)
									.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
									.ThenBy(s => s.DisplayOrder)
									.ToReadOnly();

								var sortedNativeNotebooks = allChildren
									.Where(c => !c.IsAttachmentRequired && c.IsNative)
									.OrderBy(c => System.IO.Path.GetFileName(c.GetAbsoluteNativeFilePath()), StringComparer.OrdinalIgnoreCase)
									.ThenBy(s => s.DisplayOrder)
									.ToReadOnly();

								var sortedNotebooks = allChildren
									.Where(c => c.IsAttachmentRequired)
									.OrderBy(c => c.Attachment?.Name, StringComparer.OrdinalIgnoreCase)
									.ThenBy(s => s.DisplayOrder)
									.ToReadOnly();

								var children = ReadOnlyArray.Create(
									sortedNotebooks,
									sortedNativeNotebooks,
									notebooksWithNoAttachment
									);

								parent.Children.SetItems(children);

								parent.Children
									.ReassignDisplayOrder()
									.ToReadOnly();

								await notebookRepo.Update(children);
							}

							await notebookRepo.CommitChanges();
						}
					}
				}
			}
		}

		public async Task SortChildrenByDate()
		{
			var parents = await GetSelectedRecords<IParentRecord>(true);
			if (parents.Count == 0)
				return;

			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return;

			using (caseContext)
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				using (parents.BeginNotifySuspensionScopeOnEach())
				{
					foreach (var parent in parents)
					{
						// The key is the attachment's ModifiedOn, falling back to the attachment's
						// CreatedOn and then to the child's own CreatedOn. Example: a notebook
						// whose attachment has no ModifiedOn sorts by the attachment's CreatedOn.
						// The oldest date comes first.
						var sortedChildren = parent.Children
							.ReadOnly.OfType<IChildRecord>()
							.OrderBy(c => (c as Notebook)?.Attachment?.ModifiedOn ?? (c as Notebook)?.Attachment?.CreatedOn ?? c.CreatedOn)
							.ThenBy(s => s.DisplayOrder)
							.ToReadOnly();

						parent.Children.SetItems(sortedChildren);

						parent.Children.ReassignDisplayOrder();

						await repo.Update(sortedChildren);
					}

					await repo.CommitChanges();
				}
			}
		}

		public async Task SortChildrenByHighlighter()
		{
			var scripts = await GetSelectedRecords<IScriptRecord>(true);
			if (scripts.Count == 0)
				return;

			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return;

			using (caseContext)
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				using (scripts.BeginNotifySuspensionScopeOnEach())
				{
					foreach (var script in scripts)
					{
						var children = ((IParentRecord)script).Children
							.ReadOnly.OfType<ISceneRecord>().ToReadOnly();

						// Scenes attached to a Designation are ordered by the highlighter of its
						// Limit, and a null Limit gives a null key that sorts first. All other
						// scenes keep their current order and follow after.
						var highlightedDesignations = children
							.Where(s => (s.Attachment as Designation) is not null)
							.OrderBy(s => (s.Attachment as Designation).Limit?.HighlighterId)
							.ThenBy(s => s.DisplayOrder)
							.ToReadOnly();

						var otherRecords = children
							.Where(s => (s.Attachment as Designation) is null)
							.OrderBy(s => s.DisplayOrder)
							.ToReadOnly();

						var editedChildren = ReadOnlyArray.Create(highlightedDesignations, otherRecords);

						((IParentRecord)script).Children.SetItems(editedChildren);

						// The list is read back after renumbering, so Update writes the same
						// objects that now carry the new DisplayOrder.
						editedChildren = ((IParentRecord)script).Children
							.ReassignDisplayOrder()
							.OfType<ISceneRecord>()
							.ToReadOnly();

						await repo.Update(editedChildren);
					}

					await repo.CommitChanges();
				}
			}
		}

		public async Task SortChildDesignationScenes(
			bool byDeposition,
			bool byHighlighter,
			bool byPageLine
			)
		{
			var scripts = await GetSelectedRecords<IScriptRecord>(true);
			if (scripts.Count == 0)
				return;

			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return;

			using (caseContext)
			{
				// Deposition order is fetched only when it is asked for. Otherwise each script
				// gets an empty deposition list.
				var byDepositionOrder = byDeposition
					? await TranscriptToolkit.GetDepositionOrder(scripts, caseContext)
					: null;

				var updatedScenes = new List<ISceneRecord>();

				using (scripts.BeginNotifySuspensionScopeOnEach())
				{
					foreach (var script in scripts)
					{
						var deps = byDepositionOrder?[script]
							?? new List<Deposition>();

						var children = ((IParentRecord)script).Children
							.OfType<ISceneRecord>()
							.OrderBy(
								deps,
								byHighlighter,
								byPageLine
								)
							.ToReadOnly();

						((IParentRecord)script).Children.SetItems(children);

						var editedChildren = ((IParentRecord)script).Children
							.ReassignDisplayOrder()
							.OfType<ISceneRecord>()
							.ToReadOnly();

						updatedScenes.AddRange(editedChildren);
					}

					// Unlike the other sorts, the renumbered scenes of all scripts are collected
					// and saved in one Write call.
					await caseContext.Repository.Write(
						w => w.Update(updatedScenes.AsReadOnlyArray())
						);
				}
			}
		}

		/// <summary>
		/// Adds a notebook through Target and, when a target notebook is given, also inserts it
		/// into that notebook's loaded children. Returns false only when the initial add fails.
		/// </summary>
		protected async Task<bool> AddRecord(
			Notebook notebook,
			Notebook addToNotebook,
			int? atNotebookIndex,
			ICaseContext caseContext
			)
		{
			notebook.Parent = addToNotebook;

			if (!await Target.TryAddRecord(
				notebook,
				addToNotebook,
				atNotebookIndex,
				caseContext
				))
			{
				return false;
			}

			if (addToNotebook is null)
				return true;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				// Children are loaded first so the insert index and ChildCount refer to the full
				// list.
				await addToNotebook.LoadChildren(repo);

				addToNotebook.Children
					.Insert(atNotebookIndex ?? addToNotebook.ChildCount, notebook);

				// The new notebook is left out of this update and the parent notebook is added, so
				// the siblings' renumbered order and the parent are saved together.
				var updatedChildren = addToNotebook.Children
					.ReassignDisplayOrder()
					.Except(notebook.Yield())
					.Append(addToNotebook)
					.ToReadOnly();

				await repo.Update(updatedChildren);

				await repo.CommitChanges();
				return true;
			}
		}

		/// <summary>
		/// The media is first added at the top level with no parent or index. When a target
		/// notebook is given, a new notebook wrapping the media is then created under it.
		/// </summary>
		protected async Task<bool> AddRecord(
			IMediaRecord media,
			Notebook addToNotebook,
			int? atNotebookIndex,
			ICaseContext caseContext
			)
		{
			if (!await Target.TryAddRecord(
				media,
				addToParent: null,
				atIndex: null,
				caseContext
				))
			{
				return false;
			}

			if (addToNotebook is null)
				return true;

			Guard.IsNotNull(addToNotebook, nameof(addToNotebook));
			Guard.IsNotNull(media, nameof(media));

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				using (addToNotebook.BeginNotifySuspensionScope())
				{
					var notebook = new Notebook(DataContext)
					{
						ParentId = addToNotebook.AutoId,
						Attachment = media
					};

					Guard.IsNotNull(notebook, nameof(notebook));

					var insertAt = atNotebookIndex ?? addToNotebook.ChildCount;

					// The new notebook goes in at the given index, or at the end when the index is
					// null, and the commit happens after the suspension scope closes.
					await repo.InsertChildren(
						addToNotebook,
						insertAt,
						notebook.AsReadOnlyArrayOf()
						);
				}

				await repo.CommitChanges();

				return true;
			}
		}

		public async Task SortClipsByTimecode()
		{
			var segments = await GetSelectedRecords<AudiovisualSegment>(true);
			if (segments.Count == 0)
				return;

			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return;

			using (caseContext)
			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				foreach (var segment in segments)
				{
					// Clips are ordered by start time, then end time, then previous DisplayOrder.
					// Example: clips spanning 5–9, 5–7 and 2–4 become 2–4, 5–7, 5–9.
					var sortedChildren = segment.Children
						.ReadOnly
						.OrderBy(c => c.TimeRange.Begin)
						.ThenBy(c => c.TimeRange.End)
						.ThenBy(s => s.DisplayOrder)
						.ToReadOnly();

					segment.Children.SetItems(sortedChildren);

					segment.Children
						.ReassignDisplayOrder()
						.ToReadOnly();

					await repo.Update(sortedChildren);
				}

				await repo.CommitChanges();
			}
		}
	}
}
