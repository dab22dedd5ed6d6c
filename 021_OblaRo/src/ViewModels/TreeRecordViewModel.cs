/*
 * A tree node view model that wraps one case record and lets the user paste, drag and drop,
 * expand, sort and lazily load the record's children. Drops happen in two phases:
 * TryGetDragDropInfo and GetDragDropOperation work out the allowed operation and its message while
 * the user drags. AcceptDrop then carries out that operation under a held case context and an
 * UpdateOp execution token. For record nodes the work goes to ShiftRecords, ReparentRecords or
 * CopyRecords, each of which writes its changes through a read-write repository context and
 * commits them. Filesystem path drags share a static, lock-guarded probe cache across every node,
 * so repeated drag-over checks don't hit the disk again. Node comparisons come from a static cache
 * keyed by the record comparison delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Humanizer;
using OblaRo.Data;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITreeRecordViewModel))]
	public class TreeRecordViewModel :
		TreeItemViewModel<TreeRecordViewModel, ICaseRecord>,
		ITreeRecordViewModel
	{
		/// <summary>
		/// Maps each record-level Comparison to a node-level Comparison that applies it to the
		/// nodes' Items. Keys are delegates, so nodes that use the same static record comparison
		/// share one wrapper instead of allocating a new one each time.
		/// </summary>
		private static readonly ConcurrentDictionary<Comparison<ICaseRecord>, Comparison<ITreeRecordViewModel>> Comparers = new ConcurrentDictionary<Comparison<ICaseRecord>, Comparison<ITreeRecordViewModel>>();
		/// <summary>
		/// Guards _probedDraggedPaths and _draggedPathsProbe. Those fields are static, so every
		/// node instance reads and writes the same cache under this one lock.
		/// </summary>
		private static readonly object DraggedPathsProbeLock = new object();
		private readonly Func<string,IFilesystemItem> _filesystemItemFactory;
		/// <summary>
		/// Pushed into Children.Sorter by the ChildSorter setter. AcceptRecordsDrop sets it to null
		/// while records move, and RefreshChildSorter restores it afterwards.
		/// </summary>
		private Comparison<ITreeRecordViewModel> _childSorter;
		private bool _autoLoadChildren = true;
		private Highlighter _highlighter;
		/// <summary>
		/// Holds the last non-negative level, taken either from base.Level or from the parent's
		/// level plus one. Level falls back to it when base reports a negative level.
		/// </summary>
		private int? _levelOverride;
		/// <summary>
		/// Null means IsExpandable defers to the base implementation. True or false forces the
		/// answer.
		/// </summary>
		private bool? _isExpandableOverride;

		/// <summary>
		/// The path list most recently given to ProbeDraggedPaths. Another probe hits the cache
		/// only when its sequence of paths is element-wise equal to this one.
		/// </summary>
		private static IReadOnlyArray<string> _probedDraggedPaths;
		/// <summary>
		/// The cached probe result for _probedDraggedPaths. ForgetDraggedPathsProbe clears only the
		/// paths, which is enough to force the next probe to recompute.
		/// </summary>
		private static (bool isTranscriptSource, bool isFolder) _draggedPathsProbe;

		public TreeRecordViewModel(Func<string,IFilesystemItem> filesystemItemFactory, IMediaProvider mediaProvider, ITranscriptToolkit transcriptToolkit, IPdfToolkit pdfToolkit, IDataContext dataContext, IMediaTreeContext mediaTreeContext, ITreeItemContext treeNodeContext) : base(mediaTreeContext, treeNodeContext)
		{
			_filesystemItemFactory = filesystemItemFactory;
			MediaProvider = mediaProvider;
			DataContext = dataContext;
			TranscriptToolkit = transcriptToolkit;
			PdfToolkit = pdfToolkit;
		}

		public override string ToString()
		{
			ICaseRecord item = Item;
			// Builds the label with the type name included, so the text shows both what kind of
			// record this is and its name.
			string label = Record.GetLabel(item, includeTypeName: true);
			return label;
		}

		/// <summary>
		/// Checks run in a set order. Treatments under a Page, Clips under an AudiovisualSegment,
		/// and Notebooks into a container Notebook in a Notebook-rooted tree are accepted first,
		/// even where the later media-record rule would refuse that parent. After that, media
		/// parents other than scripts and scenes are refused, a node with no child parent is
		/// refused, and anything else is accepted.
		/// </summary>
		public bool CanAcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items)
		{
			// An empty paste is refused before any parent lookup.
			if (items.Count == 0)
				return false;
			if (items.Any(s => s is Treatment) && GetParentForChildItems() is Page)
				return true;
			if (items.Any(s => s is Clip) && GetParentForChildItems() is AudiovisualSegment)
				return true;
			if (items.Any(s => s is Notebook) && TreeContext.RootItemType == typeof(Notebook) && GetParentForChildItems() is Notebook { IsContainer: true })
				return true;
			else if (GetParentForChildItems() is IMediaRecord && GetParentForChildItems() is not IScriptRecord && GetParentForChildItems() is not ISceneRecord)
				return false;
			else if (GetParentForChildItems() is null)
				return false;
			else
				return true;
		}

		/// <summary>
		/// Returns the records that CopyRecords created. It returns an empty array when there is
		/// nothing to paste or the case can't be held, so callers can treat "nothing happened" the
		/// same as "nothing pasted".
		/// </summary>
		public async Task<IReadOnlyArray<ICaseRecord>> AcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items)
		{
			if (items.Count == 0)
				return ReadOnlyArray<ICaseRecord>.Empty;
			// TryHold hands out a context that the using block below disposes, so the case is held
			// only for the length of the paste.
			if (!ViewModelContext.Case.TryHold(out ICaseContext caseContext))
				return ReadOnlyArray<ICaseRecord>.Empty;
			using (caseContext)
			{
				// The copy runs through the tree's UpdateOp token. The delegate receives an
				// execution status, whose Message and progress CopyRecords updates.
				CaseScopedExecutionToken token = TreeContext.UpdateOp.CreateToken(caseContext);
				using (token)
				{
					return await token.Run(async _s =>
					{
						// The target parent is cast to IParentRecord. It can be null, and
						// CopyRecords then returns an empty array, except in the Notebook-tree
						// path.
						IParentRecord parent = GetParentForChildItems() as IParentRecord;
						List<INotify> subscribers = new List<INotify>();
						if (parent != null)
							subscribers.Add(parent);
						subscribers.AddRange(items);
						// Change notifications from the target parent and every pasted item are
						// held back until the copy completes, so listeners see the finished state
						// rather than each step.
						using (subscribers.BeginNotifySuspensionScopeOnEach())
						{
							_s.Message = "Copying items";
							return await CopyRecords(items, parent, atChildIndex, caseContext, _s);
						}
					});
				}
			}
		}

		/// <summary>
		/// Filesystem drags always report Copy and return true, whatever the target. Record-node
		/// drags are judged by TryGetRecordDragDropInfo and can be refused.
		/// </summary>
		public override bool TryGetDragDropInfo(DragDropInfo dragDrop)
		{
			switch (dragDrop.DragType)
			{
				case DragType.FilesystemPaths:
					IReadOnlyArray<string> paths = dragDrop.Dragging.ToReadOnlyWhereOfType<string>();
					(bool hasValidTranscriptSource, bool hasFolder) = ProbeDraggedPaths(paths);
					// Only the adjusted position is used from here. For example, a drop on a child
					// of a Notebook comes back with the OnItem flag cleared, so the drop shows as
					// a between-siblings insertion.
					TryGetFilesystemPathDropParent(dragDrop, out DropPosition position, out TreeRecordViewModel parent, out int atIndex);
					dragDrop.Operation = DragDropOperation.Copy;
					// Transcript sources get no drop position, so no insertion marker is shown for
					// them, although the drop is still accepted.
					dragDrop.DropPosition = hasValidTranscriptSource ? DropPosition.None : position;
					return true;
				case DragType.RecordTreeNodes:
					bool isModifierActive = dragDrop.IsCopyModifierActive;
					return TryGetRecordDragDropInfo(dragDrop);
				default:
					return false;
			}
		}

		/// <summary>
		/// Carries out the operation decided during dragging. Cancellation is swallowed silently.
		/// Any other exception is logged and not rethrown, so a failed drop never reaches the UI's
		/// drop handler.
		/// </summary>
		public override async Task AcceptDrop(IDragDropInfo dragDrop)
		{
			try
			{
				if (!ViewModelContext.Case.TryHold(out ICaseContext caseContext))
					return;
				using (caseContext)
				{
					switch (dragDrop.DragType)
					{
						case DragType.FilesystemPaths:
							IReadOnlyArray<string> paths = dragDrop.Dragging.ToReadOnlyWhereOfType<string>();
							// A drop into a Notebook-rooted tree goes to media registration even
							// if no path is recognized as a media or transcript source. The
							// registration is then told to create notebooks.
							bool isDroppedIntoNotebook = TreeContext.RootItemType == typeof(Notebook);
							bool hasValidMediaImportSource = caseContext.MediaRegistrar.HasValidMediaRegistrationPath(paths);
							(bool hasValidTranscriptSource, bool hasDirectory) = ProbeDraggedPaths(paths);
							if (hasValidMediaImportSource || hasValidTranscriptSource || isDroppedIntoNotebook)
							{
								// If a media registration view is already showing, the drop is
								// ignored, so a second registration can't start on top of it.
								if (await NavigationService.Find<IMediaRegistrationViewModel>(r => r.IsShown) != null)
									return;
								RegisterMediaParameter registerParameter = new RegisterMediaParameter(paths);
								// The destination is set only when a drop parent is resolved. The
								// "as Notebook" cast gives null when that parent node holds no
								// Notebook, such as a root whose Item is null.
								if (TryGetFilesystemPathDropParent(dragDrop, out DropPosition position, out TreeRecordViewModel parent, out int atIndex))
								{
									registerParameter.AddToDestinationNotebook = parent.Item as Notebook;
									registerParameter.AddToDestinationAtIndex = atIndex;
								}
								registerParameter.CreateNotebooks = isDroppedIntoNotebook;
								// The probe cache is cleared on both branches before the drop is
								// handled, so the next drag probes the filesystem afresh even if
								// it carries the same paths.
								ForgetDraggedPathsProbe();
								await Commands.RegisterMedia.Execute(registerParameter);
							}
							else
							{
								ForgetDraggedPathsProbe();
								ViewModelContext.AppMessenger.Notify("Unrecognized file type.");
							}
							return;
						case DragType.RecordTreeNodes:
							// Record drops run under the same UpdateOp token mechanism as paste,
							// so the tree's update operation tracks them and they can be
							// cancelled.
							CaseScopedExecutionToken token = TreeContext.UpdateOp.CreateToken(caseContext);
							using (token)
							{
								await token.Run(s => AcceptRecordsDrop(dragDrop, caseContext, s));
							}
							return;
					}
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception ex)
			{
				Log.Handle(ex);
			}
		}

		/// <summary>
		/// Returns true if this node can accept the dragged nodes as a drop.
		/// </summary>
		protected bool TryGetRecordDragDropInfo(DragDropInfo dragDrop)
		{
			// Only the drop parent is needed here. The insertion index is resolved again in
			// AcceptRecordsDrop when the drop actually happens.
			if (!TryGetDropParent(dragDrop, out TreeRecordViewModel dropParent, out int dropIndex))
				return false;
			dragDrop.Operation = GetDragDropOperation(dragDrop, dropParent, out string message);
			dragDrop.Message = message;
			// Returning false for None lets the caller show the target as refusing the drop, with
			// the message still set, possibly to null.
			return dragDrop.Operation != DragDropOperation.None;
		}

		/// <summary>
		/// Decides the operation in stages: structural refusals first, then the drop parent's child
		/// and attachment rules, then cycle prevention for notebooks. After that it picks Reorder
		/// or Copy within the same parent, Reparent or Copy onto the root or a container notebook,
		/// and Copy where every source's media can be attached. Anything else falls through to
		/// None. The message is set only for the operations it returns.
		/// </summary>
		protected DragDropOperation GetDragDropOperation(IDragDropInfo dragDrop, ITreeRecordViewModel dropParent, out string message)
		{
			message = null;
			ITreeRecordRootViewModel dropRoot = dropParent as ITreeRecordRootViewModel;
			// Note that this reads this node's Root, not the drop parent's root.
			bool isDropAllowedInRoot = Root?.IsDropAllowedInRoot ?? false;
			IReadOnlyArray<TreeRecordViewModel> allSources = dragDrop.Dragging.ToReadOnlyWhereOfType<TreeRecordViewModel>();
			// The distinct parent nodes of the dragged nodes, with nulls removed. It is used both
			// to refuse mixed-parent drags and to detect a same-parent reorder.
			IReadOnlyArray<TreeRecordViewModel> dragParents = allSources.Select(d => d.Parent).Where(p => p != null).Distinct().ToReadOnly();
			ICaseRecord firstDraggedRecord = allSources.Select(d => d.Item).FirstOrDefault();
			if (allSources.Count > 0)
			{
				// Dragging nodes from more than one parent node is refused. For example, two
				// siblings plus a nephew give two parents, which returns None.
				if (dragParents.Count != 1)
					return DragDropOperation.None;
				Guard.AreEqual(dragParents.Count, 1, "dragParentCount");
			}
			// Also refuses an empty drag, and any drop onto a root node that does not allow drops.
			if (dragParents.Count > 1 || allSources.Count == 0 || (dropRoot != null && !isDropAllowedInRoot))
				return DragDropOperation.None;
			// Goes through GetParentForChildItemsInternal, so targets such as Links,
			// non-designation scenes and Depositions (outside a debugger) yield null and skip the
			// checks below.
			IParentRecord dropParentItem = GetParentForChildItemsInternal(dropParent.Item);
			bool isValidReorder = false;
			if (dropParentItem != null)
			{
				// True when at least one source's record parent is equivalent to the drop parent.
				// Together with CanReorderChildren, this blocks moves within a parent that has a
				// fixed order.
				bool allFromSameParent = allSources.Any(r => r?.Item is IChildRecord c && c.Parent?.IsEquivalent(dropParentItem) == true);
				bool parentCanReorderChildren = dropParentItem.CanReorderChildren;
				bool allSourcesCanTransfer = allSources.All(r => r?.Item is IChildRecord c && dropParentItem.CanHaveChild(c) && c.CanHaveParent(dropParentItem));
				// First tries each source's direct attachment, then the recursive attachment.
				// Every source must resolve to a media record that the drop parent accepts as a
				// child's attachment, and this flag later allows the "Add ... to" Copy.
				isValidReorder = allSources.All(r => r.Item is { } rItem && Record.GetAttachmentOrSelf(rItem) is IMediaRecord rM && dropParentItem.CanChildHaveAttachment(rM));
				if (!isValidReorder)
					isValidReorder = allSources.All(r => r.Item is { } rItem && Record.GetAttachmentOrSelf(rItem, recursive: true) is IMediaRecord rM && dropParentItem.CanChildHaveAttachment(rM));
				// Refuses a reorder inside a parent that forbids reordering. Also refuses when the
				// sources can neither become children of the drop parent nor be attached as media
				// under it.
				if ((allFromSameParent && !parentCanReorderChildren) || (!allSourcesCanTransfer && !isValidReorder))
					return DragDropOperation.None;
			}
			else if (allSources.Any(n => n.Item is Notebook notebook && !notebook.IsContainer))
			{
				// Reached when the drop parent has no parent record, such as the root. A
				// non-container notebook among the sources blocks the drop there.
				return DragDropOperation.None;
			}
			bool allNotebooksAreContainers = allSources.All(r => r.Item is Notebook notebook && notebook.IsContainer);
			bool allNotebooks = allSources.All(r => r?.Item is Notebook);
			if (dropParentItem is Notebook dropParentNotebook && allNotebooks)
			{
				// Cycle check. If any dragged container notebook is the drop parent or one of its
				// ancestors, the drop is refused. For example, dragging A onto A/B finds A among
				// B's ancestors, which returns None.
				IReadOnlyArray<Notebook> sourceItems = allSources.Select(r => r.Item as Notebook).Where(n => n?.IsContainer == true).DistinctByEquivalence().ToReadOnly();
				IReadOnlyArray<Notebook> dropParentAndAncestorItems = dropParentNotebook.FindRelations<Notebook>(RelationScope.CurrentAndAncestors).ToReadOnly();
				foreach (Notebook source in sourceItems)
					if (dropParentAndAncestorItems.ContainsEquivalent(source))
						return DragDropOperation.None;
			}
			// Dropping back into the source parent node is a reorder, unless every source is a
			// notebook and the copy modifier is held, which makes it a copy.
			if (dropParent == dragParents.FirstOrDefault())
			{
				bool canReorderFromSource = firstDraggedRecord is IChildRecord;
				bool cannotReorderTarget = dropParent.Item is IParentRecord { CanReorderChildren: false };
				if (!canReorderFromSource || cannotReorderTarget)
					return DragDropOperation.None;
				DragDropOperation result = DragDropOperation.None;
				if (allNotebooks && dragDrop.IsCopyModifierActive)
				{
					result = DragDropOperation.Copy;
					// Humanizer's ToQuantity pluralizes the noun, so three sources give "Copy 3
					// items" and one gives "Copy 1 item".
					message = "Copy " + "item".ToQuantity(allSources.Count);
				}
				else
				{
					result = DragDropOperation.Reorder;
					message = "Reorder " + "item".ToQuantity(allSources.Count);
				}
				return result;
			}
			// A drop parent without an Item is a root node. Only container notebooks may move
			// there, and they are copied with the modifier or reparented without it.
			if (dropParent.Item == null)
			{
				if (!allNotebooksAreContainers)
					return DragDropOperation.None;
				DragDropOperation result = DragDropOperation.None;
				if (dragDrop.IsCopyModifierActive)
				{
					result = DragDropOperation.Copy;
					message = "Copy " + "item".ToQuantity(allSources.Count);
				}
				else
				{
					result = DragDropOperation.Reparent;
					message = "Move " + "item".ToQuantity(allSources.Count);
				}
				return result;
			}
			// Compares against what the target node's record is attached to, so a node that refers
			// to a notebook behaves like that notebook.
			ICaseRecord dropTargetAttachOrSelf = Record.GetAttachmentOrSelf(dropParent.Item);
			if (allNotebooks && dropTargetAttachOrSelf is Notebook notebookDropTargetAttach)
			{
				// A notebook target that is not a container can't take notebooks, whether they are
				// moved or copied.
				if (notebookDropTargetAttach.IsContainer == false)
					return DragDropOperation.None;
				DragDropOperation result = DragDropOperation.None;
				if (dragDrop.IsCopyModifierActive)
				{
					result = DragDropOperation.Copy;
					message = "Copy " + "item".ToQuantity(allSources.Count);
				}
				else
				{
					result = DragDropOperation.Reparent;
					message = "Move " + "item".ToQuantity(allSources.Count);
				}
				return result;
			}
			// Media drops onto a compatible target are copies that attach the media. For example,
			// two sources onto a record labelled X give "Add 2 items to 'X'".
			if (dropTargetAttachOrSelf != null && isValidReorder)
			{
				message = $"Add {"item".ToQuantity(allSources.Count)} to '{Record.GetLabel(dropTargetAttachOrSelf)}'";
				return DragDropOperation.Copy;
			}
			return DragDropOperation.None;
		}

		/// <summary>
		/// Adds two refusals to the base rules. A node can't be dropped onto a node whose record is
		/// equivalent to its own. It also can't be dropped when all the dragged nodes share one
		/// parent node, that parent is not this node's parent, and some ancestor of this node
		/// reports equivalence with it.
		/// </summary>
		protected override bool CanAcceptDropInto(int dropAtIndex, IReadOnlyArray dropped)
		{
			if (!base.CanAcceptDropInto(dropAtIndex, dropped))
				return false;
			IReadOnlyArray<ITreeRecordViewModel> draggedNodes = dropped.ToReadOnlyWhereOfType<ITreeRecordViewModel>();
			if (draggedNodes.Any(n => n.Item?.IsEquivalent(Item) == true))
				return false;
			IReadOnlyArray<ITreeRecordViewModel> parents = draggedNodes.Select(a => a.Parent).Where(a => a?.Item != null).Distinct().ToReadOnly();
			if (parents.Count == 1 && parents[0] != Parent && this.FindAncestors<ITreeItemViewModel>().Any(a => a.Item.TryCheckEquivalence(parents[0], out bool isEqvl) && isEqvl))
				return false;
			return true;
		}

		/// <summary>
		/// Carries out a drop whose operation GetDragDropOperation already chose. Link is handled
		/// the same way as Reparent, and any other operation returns without changes.
		/// </summary>
		protected async Task AcceptRecordsDrop(IDragDropInfo dragDrop, ICaseContext caseContext, IExecutionStatus status)
		{
			if (!TryGetDropParent(dragDrop.Clone(), out TreeRecordViewModel dropParent, out int dropIndex))
				return;
			bool isDropAllowedInRoot = (dropParent as ITreeRecordRootViewModel)?.IsDropAllowedInRoot ?? false;
			// The record that will receive the children. It may be null for root drops, which is
			// why it is added to the subscribers only when present.
			IParentRecord parentForTargetChildItems = GetParentForChildItemsInternal(dropParent.Item);
			IReadOnlyArray<ITreeRecordViewModel> droppedNodes = dragDrop.Dragging.ToReadOnlyWhereOfType<ITreeRecordViewModel>();
			IReadOnlyArray<ITreeRecordViewModel> oldParents = droppedNodes.Select(d => d.Parent).WhereNotNull().Distinct().ToReadOnly();
			IReadOnlyArray<IParentRecord> oldParentRecords = droppedNodes.Select(d => (d.Item as IChildRecord)?.Parent).WhereNotNull().ToReadOnly();
			IReadOnlyArray<ICaseRecord> droppedItems = droppedNodes.Select(d => d.Item).WhereNotNull().Distinct().ToReadOnly();
			IReadOnlyArray<ICaseRecord> preDropItems = dropParent.Children.Select(d => d.Item).WhereNotNull().Distinct().ToReadOnly();
			// Collects every record and node whose notifications should be held: the moved items,
			// the target's existing children, old parent nodes and records, this node, the target
			// record and the target node list. Listeners then see one consistent update when the
			// scope ends.
			List<INotify> subscribers = new List<INotify>();
			subscribers.AddRange(droppedItems);
			subscribers.AddRange(preDropItems);
			subscribers.AddRange(oldParents);
			subscribers.AddRange(oldParentRecords);
			subscribers.Add(this);
			if (parentForTargetChildItems != null)
				subscribers.Add(parentForTargetChildItems);
			subscribers.AddRange(dropParent.Children.ReadOnly);
			// Clearing the sorter, which also clears Children.Sorter through the setter, stops the
			// list from re-sorting while records are removed and inserted. The finally block
			// restores it even after an early return or an exception.
			ChildSorter = null;
			try
			{
				using (subscribers.BeginNotifySuspensionScopeOnEach())
				{
					// Loads the target's children before inserting, so insertion indexes and
					// display-order reassignment work on the full list.
					if (parentForTargetChildItems?.HasLoadedChildren == false)
						await parentForTargetChildItems.LoadChildren(caseContext.Repository);
					switch (dragDrop.Operation)
					{
						case DragDropOperation.Copy:
							status.Message = "Copying items";
							await CopyRecords(droppedItems, parentForTargetChildItems, dropIndex, caseContext, status);
							break;
						case DragDropOperation.Reorder:
							status.Message = "Reordering items";
							await ShiftRecords(droppedNodes, dropIndex, caseContext, status);
							break;
						case DragDropOperation.Link:
						case DragDropOperation.Reparent:
							status.Message = "Moving items";
							await ReparentRecords(droppedNodes, dropParent, dropIndex, caseContext, status);
							break;
						default:
							return;
					}
				}
				// This pause runs after notifications resume. The sorter is restored only after
				// the 500 ms delay.
				await Task.Delay(500);
			}
			finally
			{
				RefreshChildSorter();
			}
		}

		/// <summary>
		/// Resolves where dropped filesystem paths go. On a container notebook they append at the
		/// end. When folders are dropped near any notebook, or files are dropped near a child of a
		/// notebook, they insert among the target's siblings. Otherwise it returns false with
		/// position None.
		/// </summary>
		protected bool TryGetFilesystemPathDropParent(IDragDropInfo dragDrop, out DropPosition position, out TreeRecordViewModel dropParent, out int insertAtIndex)
		{
			dropParent = null;
			insertAtIndex = 0;
			position = dragDrop.DropPosition;
			TreeRecordViewModel dropTarget = dragDrop.DroppedOnto as TreeRecordViewModel;
			if (Record.GetAttachmentOrSelf(dropTarget?.Item) is Notebook dropTargetAsNotebook)
			{
				if (dragDrop.DropPosition.HasFlag(DropPosition.OnItem) && dropTargetAsNotebook.IsContainer)
				{
					position = DropPosition.OnItem;
					dropParent = dropTarget;
					// Appends after the notebook's existing children. For example, with 4 children
					// the insert index is 4.
					insertAtIndex = dropTargetAsNotebook.ChildCount;
					return true;
				}
				IReadOnlyArray<string> allDraggedPaths = dragDrop.Dragging.ToReadOnlyWhereOfType<string>();
				(_, bool hasDirectory) = ProbeDraggedPaths(allDraggedPaths);
				if (hasDirectory)
				{
					// Folders dropped beside or on a non-container notebook go into that
					// notebook's parent node at the drop index.
					dropParent = dropTarget?.Parent;
					insertAtIndex = dragDrop.DroppedAtIndex;
					if (dragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
						insertAtIndex++;
					return true;
				}
			}
			if (dropTarget?.Item is IChildRecord dropTargetAsChildRecord && dropTargetAsChildRecord.Parent is Notebook)
			{
				// Clears only the OnItem bit, keeping any Before or After flags, so a drop on a
				// child of a notebook becomes an insertion beside it.
				position &= ~DropPosition.OnItem;
				dropParent = dropTarget?.Parent;
				insertAtIndex = dragDrop.DroppedAtIndex;
				if (dragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
					insertAtIndex++;
				return true;
			}
			// Covers every other target, including a non-container notebook when only files are
			// dropped and that notebook's parent is not a notebook.
			position = DropPosition.None;
			return false;
		}

		/// <summary>
		/// Determines whether the candidate paths contain a transcript
		/// record source and/or any folders. Result is cached and can
		/// be cleared by calling <see cref="ForgetDraggedPathsProbe"/>.
		/// </summary>
		private (bool isTranscriptSource, bool isFolder) ProbeDraggedPaths(IReadOnlyArray<string> paths)
		{
			// The cache check and the store each take the lock, but the filesystem probing runs
			// outside it. Two threads can therefore probe the same paths at once, and the one that
			// stores last wins.
			lock (DraggedPathsProbeLock)
				if (_probedDraggedPaths?.SequenceEqual(paths) == true)
					return _draggedPathsProbe;
			(bool, bool) result = (PathHelper.HasValidTranscriptImportSource(paths), paths.Any(p => OblaRoContext.FileManager.IsFolder(p)));
			lock (DraggedPathsProbeLock)
			{
				_probedDraggedPaths = paths;
				_draggedPathsProbe = result;
			}
			return result;
		}

		/// <summary>
		/// Nulling only the paths is enough. A null _probedDraggedPaths makes the cache comparison
		/// fail, so the stale result is never returned.
		/// </summary>
		private static void ForgetDraggedPathsProbe()
		{
			lock (DraggedPathsProbeLock)
				_probedDraggedPaths = null;
		}

		public void RefreshHighlighter()
		{
			// A highlighter is looked up only when the recursive attachment has a limit with a
			// positive HighlighterId. An id that matches none of the toolkit's highlighters also
			// leaves Highlighter null.
			if ((Record.GetAttachmentOrSelf(Item, recursive: true) as IHasLimit)?.Limit is not { HighlighterId: > 0 } limit)
				Highlighter = null;
			else Highlighter = TranscriptToolkit.Highlighters.FirstOrDefault(h => h.Id == limit.HighlighterId);
		}

		public void RefreshItemProperties()
		{
			OnItemPropertyChanged();
		}

		/// <summary>
		/// Expands this node's ancestors, then walks down the target record's relation chain one
		/// level at a time. At each level it syncs and auto-expands the current node's children,
		/// returns a child that is or refers to the record, or descends into the child matching the
		/// next chain item. It returns null when the chain runs out or the walk leaves the chain.
		/// </summary>
		public async Task<ITreeRecordViewModel> ExpandToRecord(ICaseRecord record, CancellationToken token = default)
		{
			Guard.IsNotNull(record, nameof(record));
			token.ThrowIfCancellationRequested();
			IReadOnlyArray<ICaseRecord> recordAndAncestors = record.FindRelations<ICaseRecord>(RelationScope.CurrentAndAncestors);
			// If the chain from FindRelations ends in null, there is nothing to walk, and it
			// returns null without expanding anything.
			if (recordAndAncestors.LastOrDefault() == null)
				return null;
			token.ThrowIfCancellationRequested();
			foreach (TreeRecordViewModel ancestor in this.FindAncestors<TreeRecordViewModel>())
			{
				token.ThrowIfCancellationRequested();
				ancestor.IsExpanded = true;
			}
			TreeRecordViewModel currentNode = this;
			ICaseRecord currentRecord = Record.GetAttachmentOrSelf(Item);
			// The chain is walked in reverse order. When the current node already refers to the
			// chain item, the node is kept and the loop moves to the next item.
			foreach (ICaseRecord nextItem in recordAndAncestors.Reverse())
			{
				token.ThrowIfCancellationRequested();
				currentRecord = Record.GetAttachmentOrSelf(currentNode.Item);
				if (currentRecord?.IsEquivalent(record) == true)
					return currentNode;
				// Children must be synced before searching, because collapsed or unloaded nodes
				// may not have built their child nodes yet.
				await currentNode.SyncChildNodes(rebuild: false, autoExpand: true);
				if ((from n in currentNode.Children where Record.GetAttachmentOrSelf(n.Item).IsEquivalent(record) || n.Item.IsEquivalent(record) select n).OfType<TreeRecordViewModel>().FirstOrDefault() is { } selfChild)
					return selfChild;
				if (!(currentRecord?.IsEquivalent(nextItem) ?? false))
				{
					if ((from n in currentNode.Children where Record.GetAttachmentOrSelf(n.Item).IsEquivalent(nextItem) || n.Item.IsEquivalent(nextItem) select n).OfType<TreeRecordViewModel>().FirstOrDefault() is { } targetChild)
					{
						currentNode = targetChild;
						continue;
					}
					// Double check to avoid overreach
					if (!recordAndAncestors.ContainsEquivalent(currentRecord))
						if (!currentNode.Children.Where(n => recordAndAncestors.ContainsEquivalent(Record.GetAttachmentOrSelf(n.Item)) || recordAndAncestors.ContainsEquivalent(n.Item)).Any())
							break;
				}
			}
			return null;
		}

		/// <summary>
		/// Rebuilds the child nodes from the record's children while keeping the current selection.
		/// For Documents that haven't loaded children, it can first check the page count. When
		/// there are more children than the initial batch size, it shows a prefetched batch plus a
		/// placeholder, then replaces it with the full list.
		/// </summary>
		protected override async Task Reload(IExecutionStatus status)
		{
			IParentRecord childParent = GetParentForChildItemsInternal(Item);
			if (childParent == null)
				return;
			if (!ViewModelContext.Case.TryHold(out ICaseContext caseContext))
				return;
			using (caseContext)
			{
				IReadOnlyArray<ICaseRecord> selected = Children.SelectedDescendants.SelectToReadOnlyWhereNotNull(d => d.Item);
				if (childParent is Document document && !document.HasLoadedChildren)
				{
					IReadOnlyArray<ICaseRecord> firstChildren = ReadOnlyArray<ICaseRecord>.Empty;
					if (OblaRoContext.AppSettings.MediaRegistration.AutoUpdateDocuments)
						await PdfToolkit.CheckPageCount(document);
					int preloadCount = OblaRoContext.AppSettings.MediaBar.MediaTreeNodeInitialBatchSize;
					// For example, with a batch size of 50 and 200 pages, the first 50 pages and a
					// placeholder are shown before the full fetch completes.
					if (childParent.ChildCount > preloadCount)
					{
						firstChildren = await Prefetch(childParent, preloadCount, caseContext, status);
						Children.SetItems(firstChildren, status);
					}
				}
				Task<IReadOnlyArray<ICaseRecord>> fetch = GetChildItems(status);
				CancellationToken token = status.CancellationToken;
				// If cancellation was requested, the fetch is left running but HandleFaulted is
				// attached to it, and nothing is applied to Children.
				if (token.IsCancellationRequested)
				{
					fetch.HandleFaulted();
					return;
				}
				IReadOnlyArray<ICaseRecord> updated = await fetch;
				// The full list replaces any prefetched batch. The sorter is then reapplied and
				// the selection recorded at the start is restored.
				Children.SetItems(updated, status);
				var sorter = ChildSorter;
				if (sorter != null)
					Children.Sort(sorter);
				Children.SetItemSelection(selected);
			}
		}

		/// <summary>
		/// Reads the first maxCount children of the parent and sets their Parent. It then appends a
		/// PlaceholderRecord whose count is ChildCount minus the array length. For example,
		/// maxCount 50, 50 rows read and ChildCount 200 give an array of 51 with a placeholder
		/// count of 149.
		/// </summary>
		private async Task<IReadOnlyArray<ICaseRecord>> Prefetch(IParentRecord childItemsParent, int maxCount, ICaseContext caseContext, IExecutionStatus status)
		{
			Guard.IsNotNull(childItemsParent, nameof(childItemsParent));
			RecordRange range = new RecordRange(maxCount);
			IReadOnlyArray<IChildRecord> firstChildren = await caseContext.Repository.Read(r => r.SelectChildren(childItemsParent, range, status));
			// The extra slot holds the placeholder. If fewer rows are read than maxCount, the
			// placeholder sits right after them.
			int totalCount = Math.Min(firstChildren.Count, maxCount) + 1;
			ICaseRecord[] children = new ICaseRecord[totalCount];
			int c = 0;
			foreach (IChildRecord firstChild in firstChildren.Cast<IChildRecord>())
			{
				firstChild.Parent = childItemsParent;
				children[c++] = firstChild;
			}
			children[totalCount - 1] = new PlaceholderRecord(childItemsParent.ChildCount - totalCount, DataContext);
			return children.AsReadOnlyArray();
		}

		/// <summary>
		/// Returns the record's current children without touching storage when there is no child
		/// parent, the children are already loaded, or auto-loading is off. It loads from the
		/// repository only when the list count differs from ChildCount or contains null entries. It
		/// returns an empty array if the case can't be held.
		/// </summary>
		protected override async Task<IReadOnlyArray<ICaseRecord>> GetChildItems(IExecutionStatus status)
		{
			IParentRecord childParent = GetParentForChildItemsInternal(Item);
			if (childParent == null || childParent.HasLoadedChildren || !AutoLoadChildren)
				return childParent?.Children?.ToReadOnly<ICaseRecord>() ?? ReadOnlyArray<ICaseRecord>.Empty;
			if (childParent.ChildCount != childParent.Children.Count || !childParent.Children.ReadOnly.All(c => c != null))
				if (!ViewModelContext.Case.TryHold(out ICaseContext caseContext))
					return ReadOnlyArray<ICaseRecord>.Empty;
				else
					using (caseContext)
						await childParent.LoadChildren(caseContext.Repository);
			return childParent.Children.ToReadOnly<ICaseRecord>();
		}

		/// <summary>
		/// Routes the base class's parent lookup through the same static rules that the drop logic
		/// uses.
		/// </summary>
		protected override IParent GetParentForChildItems(ICaseRecord item) => GetParentForChildItemsInternal(item);

		/// <summary>
		/// Binds the item and subscribes to its change and delete events. Each subscription here is
		/// matched by an unsubscription in UnbindItem, so keep the two lists in step.
		/// </summary>
		protected override void BindItem(ICaseRecord item)
		{
			base.BindItem(item);
			// Native notebooks whose path names an existing file get a filesystem item. If the
			// factory throws, the error is logged with the file IO aspect and NativeItem is not
			// set.
			if (item is Notebook { IsNative: true } nativeFolderNode)
			{
				string itemPath = nativeFolderNode.GetAbsoluteNativeFilePath();
				if (ViewModelContext.FileManager.IsFile(itemPath))
				{
					try
					{
						NativeItem = _filesystemItemFactory(itemPath);
					}
					catch (Exception ex)
					{
						Log.Handle(ex, LogAspect.FileIO);
					}
				}
			}
			item.Changed += HandleItemChanged;
			item.Deleted += HandleItemDeleted;
			item.AssociatedChanged += HandleItemChanged;
			item.AssociatedDeleted += HandleItemDeleted;
			if (item is IMediaRecord itemMedia)
				itemMedia.BarcodeChanged += HandleItemChanged;
			// Registration needs both an item and a parent. BindItem and BindParent both call it,
			// so the node is registered by whichever of them runs second.
			RegisterInTree();
		}

		protected override void UnbindItem(ICaseRecord item)
		{
			base.UnbindItem(item);
			item.Deleted -= HandleItemDeleted;
			item.Changed -= HandleItemChanged;
			item.AssociatedChanged -= HandleItemChanged;
			item.AssociatedDeleted -= HandleItemDeleted;
			if (item is IMediaRecord itemMedia)
				itemMedia.BarcodeChanged -= HandleItemChanged;
			UnregisterFromTree();
			// Clears the filesystem item together with the item binding, so a rebound node never
			// keeps the previous record's file.
			NativeItem = null;
		}

		protected override void BindParent(TreeRecordViewModel parent)
		{
			base.BindParent(parent);
			// Captures the parent's level plus one, for use when base.Level reports a negative
			// value. For example, a parent at level 2 gives an override of 3.
			if (parent.Level is >= 0 and var parentLevel)
				_levelOverride = parentLevel + 1;
			RegisterInTree();
		}

		protected override void UnbindParent(TreeRecordViewModel parent)
		{
			base.UnbindParent(parent);
			UnregisterFromTree();
		}

		private void RegisterInTree()
		{
			// Does nothing until both the item and the parent are bound.
			if (Item is not { } newItem || Parent == null)
				return;
			TreeContext?.Nodes?.Register(this, GetAdmittableParent(newItem));
		}

		private void UnregisterFromTree()
		{
			TreeContext?.Nodes?.Unregister(this);
		}

		/// <summary>
		/// Returns the parent only for child media that are not admittable themselves but whose
		/// parent is admittable. Otherwise it returns null, so the node registry records which
		/// admittable record governs the node.
		/// </summary>
		private static IAdmittableRecord GetAdmittableParent(ICaseRecord item)
		{
			return Record.GetAttachmentOrSelf(item, recursive: true) is IChildMediaRecord media and not IAdmittableRecord
				? media.Parent as IAdmittableRecord
				: null;
		}

		protected void RefreshChildSorter()
		{
			// Assigning through ChildSorter also updates Children.Sorter once the list exists, and
			// the cached comparers make repeated refreshes cheap.
			var sorter = ChildSorter = CreateChildComparison();
			if (IsChildListCreated)
				Children.Sorter = sorter;
		}

		protected override ITreeItemViewModelList CreateChildList() => new TreeRecordList(this);

		/// <summary>
		/// The sorter is computed and placed on the list before base initialization runs. The guard
		/// checks that CreateChildList produced a TreeRecordList, because the cast relies on it.
		/// </summary>
		protected override void InitializeChildList(ITreeItemViewModelList childList)
		{
			RefreshChildSorter();
			Guard.IsOfType<TreeRecordList>(childList, nameof(childList));
			((TreeRecordList)childList).Sorter = ChildSorter;
			base.InitializeChildList(childList);
		}

		/// <summary>
		/// Nodes whose records have children sort by display order. Trees rooted at L1 media sort
		/// by the field from the tree settings, passing the negation of IsL1SortAscending. Trees
		/// rooted at child records sort by display order. Anything else logs a warning and falls
		/// back to primary key order.
		/// </summary>
		protected virtual Comparison<ITreeRecordViewModel> CreateChildComparison()
		{
			if (GetParentForChildItems() is IParentRecord)
				return CreateRecordItemComparer(RecordComparison.CompareDisplayOrderAscending);
			if (typeof(IL1Media).IsAssignableFrom(TreeContext.RootItemType))
				return CreateRecordItemComparer(RecordComparison.GetComparison(TreeContext.Settings.L1SortField, !TreeContext.Settings.IsL1SortAscending));
			if (typeof(IChildRecord).IsAssignableFrom(TreeContext.RootItemType))
				return CreateRecordItemComparer(RecordComparison.CompareDisplayOrderAscending);
			Log.Warning("Unable to determine which item comparer to use for " + TreeContext.RootItemType.Name);
			return CreateRecordItemComparer(RecordComparison.ComparePrimaryKey);
		}

		/// <summary>
		/// Reacts to changes in the record. If its record parent no longer matches the record
		/// behind the parent node, the node is removed from the parent's list in the background and
		/// the method returns early, skipping base.OnItemChanged. If its display order has moved
		/// outside its neighbours' range, the parent's list is re-sorted.
		/// </summary>
		protected override void OnItemChanged()
		{
			RefreshChildSorter();
			RefreshHighlighter();
			// This only ever sets the global flag. Nothing here clears it when a record stops
			// being admitted.
			if (IsAdmitted == true)
				Globals.HasAdmittedExhibits = true;
			if (Item is IChildRecord itemAsChild)
			{
				TreeRecordViewModel parent = Parent;
				IParent vmParent = parent?.GetParentForChildItems();
				IReadOnlyArray<ITreeRecordViewModel> siblings = parent?.Children.ReadOnly ?? ReadOnlyArray<ITreeRecordViewModel>.Empty;
				IParentRecord itemParent = itemAsChild.Parent;
				bool isRoot = itemParent == null && vmParent == null;
				// A mismatch exists when exactly one of the record parent and the node parent's
				// record is null, or when both exist and are not equivalent.
				if (itemParent == null && vmParent != null || itemParent != null && vmParent == null || (!isRoot && !itemParent?.IsEquivalent(vmParent) == true))
				{
					IReadOnlyArray<ICaseRecord> items = Item.AsReadOnlyArrayOfWhereNotNull();
					TreeRecordList target = parent?.Children;
					if (items.Count > 0 && target != null)
						Task.Run(() => target.TryRemoveItems(items));
					return;
				}
				int vmIndex = siblings.IndexOf(this);
				if (vmIndex >= 0)
				{
					int prevSortKey = itemAsChild.DisplayOrder;
					// The first and last positions use int.MinValue and int.MaxValue as sentinels,
					// so an edge node is checked only against its one real neighbour.
					int? vmPrevSortKey = vmIndex > 0 ? (parent.Children[vmIndex - 1].Item as IChildRecord)?.DisplayOrder : int.MinValue;
					int? vmNextSortKey = vmIndex < siblings.Count - 1 ? (parent.Children[vmIndex + 1].Item as IChildRecord)?.DisplayOrder : int.MaxValue;
					// For example, with neighbours at display orders 3 and 7, a new order of 9
					// exceeds 7 and triggers a sort. A neighbour that is not a child record gives
					// null, and null comparisons are false.
					if (prevSortKey < vmPrevSortKey || prevSortKey > vmNextSortKey)
					{
						Comparison<ITreeRecordViewModel> sorter = parent?.Children.Sorter;
						if (sorter != null)
							parent.Children.Sort(sorter);
					}
				}
			}
			base.OnItemChanged();
			// Placeholder records created by Prefetch produce inactive nodes.
			IsActive = (Item is not PlaceholderRecord);
			OnItemPropertyChanged();
		}

		/// <summary>
		/// Raises change notifications for the bindable properties computed from Item, since their
		/// values change whenever the record does.
		/// </summary>
		protected void OnItemPropertyChanged()
		{
			OnPropertyChanged(nameof(IsSeparator));
			OnPropertyChanged(nameof(IsSeparatorDouble));
			OnPropertyChanged(nameof(HasTags));
			OnPropertyChanged(nameof(IsNotebook));
			OnPropertyChanged(nameof(IsTargetNotebook));
			OnPropertyChanged(nameof(IsExpandable));
			OnPropertyChanged(nameof(IsAdmitted));
			OnPropertyChanged(nameof(IsAdmittedByParentOnly));
			OnPropertyChanged(nameof(IsAdmittable));
			OnPropertyChanged(nameof(IsAdmittableByParentOnly));
			OnPropertyChanged(nameof(AdmittedOnLocal));
			OnPropertyChanged(nameof(AdmittedOnLocalFriendly));
			OnPropertyChanged(nameof(Item));
		}

		/// <summary>
		/// When nothing was added or removed and the node count still matches the record's
		/// ChildCount, an order-only change just re-sorts. Any other change triggers a full
		/// rebuilding sync of the child nodes.
		/// </summary>
		protected override async Task OnItemChildCollectionChanged(ICollectionChanges changes)
		{
			OnExpandableChanged();
			await base.OnItemChildCollectionChanged(changes);
			bool hasChanges = changes.Added.Count > 0 || changes.Removed.Count > 0;
			bool hasCountChange = GetParentForChildItems()?.ChildCount != Children.Count;
			if (!hasCountChange && !hasChanges)
			{
				if (changes.IndexChanged.Count > 0)
				{
					Comparison<ITreeRecordViewModel> sorter = ChildSorter;
					if (sorter != null)
						Children.Sort(sorter);
				}
				return;
			}
			await SyncChildNodes(rebuild: true, autoExpand: false);
		}

		/// <summary>
		/// These lifecycle hooks are sealed, so subclasses can't override them. Each one just calls
		/// the base implementation.
		/// </summary>
		protected sealed override void OnViewAppeared() => base.OnViewAppeared();

		protected sealed override void OnViewAppearing() => base.OnViewAppearing();

		protected sealed override void OnViewDisappeared() => base.OnViewDisappeared();

		protected sealed override void OnViewDisappearing() => base.OnViewDisappearing();

		/// <summary>
		/// Reorders nodes within their current parent and saves the new display orders. The
		/// insertion index applies to the list after the dragged items are removed. For example,
		/// [A,B,C,D] with D moved to index 1 becomes [A,D,B,C].
		/// </summary>
		private static async Task ShiftRecords(IReadOnlyArray<ITreeRecordViewModel> nodes, int toIndex, ICaseContext caseContext, IExecutionStatus status)
		{
			TreeRecordViewModel oldParent = nodes.FirstOrDefault()?.Parent as TreeRecordViewModel;
			IParentRecord parentRecord = (nodes.FirstOrDefault()?.Item as IChildRecord)?.Parent;
			// The parent lookups above already tolerate an empty node list. This return stops
			// before any list changes are made.
			if (nodes.Count == 0)
				return;
			List<ICaseRecord> toUpdate = new List<ICaseRecord>();
			// Root-level notebooks have no record parent, so their order is rebuilt in a temporary
			// owner-less list taken from the root node's children.
			if (parentRecord == null)
			{
				ITreeRecordRootViewModel root = oldParent as ITreeRecordRootViewModel;
				Guard.IsNotNull(root, nameof(root));
				Guard.IsOfType<Notebook>(nodes.FirstOrDefault()?.Item, "firstItem");
				ChildRecordList<Notebook, Notebook> newOrder = new ChildRecordList<Notebook, Notebook>(owner: null);
				IReadOnlyArray<Notebook> existing = ((ITreeRecordViewModel)root).Children.ReadOnly.SelectToReadOnly(c => (Notebook)c.Item);
				IReadOnlyArray<Notebook> dragging = nodes.SelectToReadOnly(n => (Notebook)n.Item);
				newOrder.SetItems(existing);
				newOrder.RemoveRange(dragging);
				newOrder.InsertRange(toIndex, dragging);
				IReadOnlyArray<Notebook> updatedNodes = newOrder.ReassignDisplayOrder();
				toUpdate.AddRange(updatedNodes);
			}
			else
				using (parentRecord.Children.BeginNotifySuspensionScope())
				using (TimedLocker.Lock(parentRecord.Children.SyncRoot))
				{
					IReadOnlyArray<IChildRecord> draggingNodes = nodes.SelectToReadOnly(n => (IChildRecord)n.Item);
					parentRecord.Children.RemoveRange(draggingNodes);
					parentRecord.Children.InsertRange(toIndex, draggingNodes);
					IReadOnlyArray<IChildRecord> updatedNodes = parentRecord.Children.ReassignDisplayOrder();
					toUpdate.AddRange(updatedNodes);
					toUpdate.Add(parentRecord);
				}
			status.Message = "Saving changes...";
			// Changes are written and committed only after the in-memory order is final, in a
			// single update call.
			using (IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite())
			{
				await repo.Update(toUpdate.AsReadOnlyArray());
				await repo.CommitChanges();
			}
		}

		/// <summary>
		/// Moves nodes from their single parent node to another. It removes them from the old
		/// parent record and reassigns its orders. It then inserts them into the target record at a
		/// clamped index, or, for a root target, into a rebuilt root order. Every touched record is
		/// then written in one update.
		/// </summary>
		private static async Task ReparentRecords(IReadOnlyArray<ITreeRecordViewModel> sources, ITreeRecordViewModel target, int toIndex, ICaseContext caseContext, IExecutionStatus status)
		{
			ITreeRecordViewModel[] sourceParents = sources.SelectDistinctToArray(s => s.Parent);
			Guard.AreEqual(sourceParents.Length, 1, "parent count");
			ITreeRecordViewModel oldParent = sourceParents[0];
			Guard.IsNotNull(oldParent, nameof(oldParent));
			Guard.IsFalse(oldParent == target, "isParent");
			List<ICaseRecord> toUpdate = new List<ICaseRecord>();
			// Notifications on the root node's children are suspended for the whole move, so the
			// tree updates once when it completes.
			using (((ObservableObject)((ITreeRecordViewModel)target.Root).Children).BeginNotifySuspensionScope())
			{
				IParentRecord targetNotebook = GetParentForChildItemsInternal(target.Item);
				IReadOnlyArray<IChildRecord> draggingNodes = sources.SelectToReadOnly(s => (IChildRecord)s.Item);
				toUpdate.AddRange(draggingNodes);
				IParentRecord oldParentNotebook = GetParentForChildItemsInternal(oldParent?.Item);
				if (oldParentNotebook != null)
				{
					toUpdate.Add(oldParentNotebook);
					oldParentNotebook.Children.RemoveRange(draggingNodes);
					// With no target record the move goes to the root, so the parent key is
					// cleared to 0 to detach the records.
					if (targetNotebook == null)
						foreach (IChildRecord droppedNode in draggingNodes.OfType<IChildRecord>())
							droppedNode.ParentPrimaryKey = 0;
					IReadOnlyArray<IChildRecord> updatedNodes = oldParentNotebook.Children.ReassignDisplayOrder();
					toUpdate.AddRange(updatedNodes);
				}
				if (targetNotebook != null)
				{
					toUpdate.Add(targetNotebook);
					using (targetNotebook.Children.BeginNotifySuspensionScope())
					using (TimedLocker.Lock(((IndexedList<ITreeRecordViewModel>)target.Children).SyncRoot))
					{
						// Clamps the index into the target's range. For example, an index of 9
						// with 5 children inserts at 5.
						toIndex = toIndex.Constrain(0, targetNotebook.Children.Count);
						targetNotebook.Children.InsertRange(toIndex, draggingNodes);
					}
					IReadOnlyArray<IChildRecord> updatedNodes = targetNotebook.Children.ReassignDisplayOrder();
					toUpdate.AddRange(updatedNodes);
				}
				else
				{
					ITreeRecordRootViewModel root = target as ITreeRecordRootViewModel;
					Guard.IsNotNull(root, nameof(root));
					Guard.IsOfType<Notebook>(sources.FirstOrDefault()?.Item, "firstItem");
					ChildRecordList<Notebook, Notebook> newRootOrder = new ChildRecordList<Notebook, Notebook>(owner: null);
					IReadOnlyArray<Notebook> existingRootNotebooks = ((ITreeRecordViewModel)root).Children.ReadOnly.SelectToReadOnly(c => (Notebook)c.Item);
					IReadOnlyArray<Notebook> draggingRootNotebooks = sources.SelectToReadOnly(n => (Notebook)n.Item);
					newRootOrder.SetItems(existingRootNotebooks);
					newRootOrder.InsertRange(toIndex, draggingRootNotebooks);
					IReadOnlyArray<Notebook> updatedNodes = newRootOrder.ReassignDisplayOrder();
					toUpdate.AddRange(updatedNodes);
				}
			}
			status.Message = "Saving changes...";
			using (IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite())
			{
				await repo.Update(toUpdate.AsReadOnlyArray());
				await repo.CommitChanges();
			}
		}

		/// <summary>
		/// Creates copies of the sources under the target and saves them. In a Notebook tree,
		/// notebook sources are cloned directly. Otherwise each source becomes either a new child
		/// that refers to its media, with a deep clone when a scene owns its attachment, or a
		/// record copy via CopyTo or the registrar. New media clones are inserted first, the copies
		/// are placed at the index, and the target, any saveFirst records and the reordered
		/// siblings are updated and committed.
		/// </summary>
		private async Task<IReadOnlyArray<ICaseRecord>> CopyRecords(IReadOnlyArray<ICaseRecord> sources, IParentRecord target, int toIndex, ICaseContext caseContext, IExecutionStatus status)
		{
			Guard.IsNotNullOrEmpty(sources, nameof(sources));
			// In a Notebook tree, any notebook among the sources switches to cloning. Non-notebook
			// sources are dropped with a warning, and a target that is not a Notebook is passed on
			// as null.
			if (sources.Any(s => s is Notebook) && TreeContext.RootItemType == typeof(Notebook))
			{
				IReadOnlyArray<Notebook> validSources = sources.OfType<Notebook>().ToReadOnly();
				if (validSources.Count < sources.Count)
				{
					Log.Warning($"Ignoring {sources.Count - validSources.Count} non-notebook record(s) copied into a notebook.");
				}
				Notebook validTarget = target as Notebook;
				using (IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite(status.CancellationToken))
				{
					IReadOnlyArray<Notebook> clones = await repo.InsertClones(validSources, validTarget, toIndex, status);
					await repo.CommitChanges();
					return clones;
				}
			}
			if (target == null)
				return ReadOnlyArray<ICaseRecord>.Empty;
			status.SetPercentComplete(0.1f);
			await target.LoadChildren(caseContext.Repository, status.CancellationToken);
			// Pasting into a script flattens L1 media. A deposition or trove is replaced by its
			// loaded children, so their contents become the copied items.
			if (target is IScriptRecord)
			{
				// Dereference and merge depositions and troves
				List<ICaseRecord> deposedSources = new List<ICaseRecord>(sources.Count);
				foreach (ICaseRecord s in sources)
				{
					ICaseRecord result = Record.GetAttachmentOrSelf(s);
					if (result is IL1Media depositionOrTrove)
					{
						await depositionOrTrove.LoadChildren(caseContext.Repository, status.CancellationToken);
						deposedSources.AddRange(depositionOrTrove.Children.ReadOnly.OfType<ICaseRecord>());
					}
					else
						deposedSources.Add(s);
				}
				sources = deposedSources.AsReadOnlyArray();
			}
			status.SetPercentComplete(0.25f);
			using (IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite(status.CancellationToken))
			{
				List<IRecord> saveFirst = new List<IRecord>();
				List<IRecord> cloned = new List<IRecord>();
				// Per-item progress is reported through a sub-range of the overall status, between
				// the fixed 0.25 and 0.75 marks set around the loop.
				IExecutionStatus copyStatus = status.ToRange(0.5f);
				List<IChildRecord> copiedChildren = new List<IChildRecord>();
				int i = 0;
				foreach (ICaseRecord entity in sources)
				{
					copyStatus.SetPercentComplete(i, sources.Count);
					int currentIndex = i++;
					IMediaRecord parentMedia = null;
					// Tries the source itself, then its attachment, then its non-recursive
					// attachment. The first media record the target accepts as a child's
					// attachment is used.
					if (entity is IMediaRecord parentMediaEntity && target.CanChildHaveAttachment(parentMediaEntity))
						parentMedia = parentMediaEntity;
					else if (Record.GetAttachmentOrSelf(entity) is IMediaRecord attachmentMediaEntity && target.CanChildHaveAttachment(attachmentMediaEntity))
						parentMedia = attachmentMediaEntity;
					else if (Record.GetAttachmentOrSelf(entity, recursive: false) is IMediaRecord syncMediaEntity && target.CanChildHaveAttachment(syncMediaEntity))
						parentMedia = syncMediaEntity;
					if (parentMedia != null)
					{
						IChildRecord newChild = target.CreateChild();
						if (newChild is ISceneRecord newSceneChild)
							newSceneChild.SetDefaults(OblaRoContext.AppSettings);
						if (newChild is IAdmittableRecord newChildAdmittable && target is IAdmittableRecord targetAdmittable)
							newChildAdmittable.AdmittedOn = targetAdmittable.AdmittedOn;
						newChild.Parent = target;
						IRecordWithAttachment childWithAttachment = newChild as IRecordWithAttachment;
						Guard.IsNotNull(childWithAttachment, nameof(childWithAttachment));
						if (entity is ISceneRecord entityAsScene && target is IScriptRecord)
						{
							ISceneRecord newChildAsScene = childWithAttachment as ISceneRecord;
							Guard.IsNotNull(newChildAsScene, nameof(newChildAsScene));
							newChildAsScene.SetDefaults(OblaRoContext.AppSettings);
							(entityAsScene.Attributes as ICanCopyTo<ISceneAttributes>)?.CopyTo(newChildAsScene.GetAttributes());
							newChildAsScene.WaitTime = entityAsScene.WaitTime;
							// Only scenes that own their attachment get a new media record.
							// Otherwise the new child refers to the same media as the source.
							if (entityAsScene.OwnsAttachment == true)
							{
								IMediaRecord attachment = entityAsScene.Attachment;
								parentMedia = (IMediaRecord)attachment?.Clone(true, true);
								if (attachment is IChildRecord childAttachment)
								{
									if (childAttachment.HasParent == true)
									{
										if (childAttachment.Parent is IParentMediaRecord)
										{
											if (parentMedia is IChildMediaRecord childMediaClone)
											{
												// A clone placed under a parent media record gets
												// its BarcodeId and DisplayOrder cleared to 0.
												childMediaClone.BarcodeId = 0;
												((IChildRecord)childMediaClone).DisplayOrder = 0;
											}
										}
										// The clone is added beside the original under the same
										// parent, and that parent is queued so its child list is
										// saved.
										childAttachment.Parent.Children.Add(parentMedia);
										saveFirst.Add(childAttachment.Parent);
									}
								}
								cloned.Add(parentMedia);
								if (attachment is IHasLimit attachmentWithLimit)
								{
									// The limit is cloned separately and attached to the media
									// clone, then queued for insertion together with it.
									Limit limitClone = (Limit)attachmentWithLimit.Limit.Clone(true, true);
									((IHasLimit)(object)parentMedia).Limit = limitClone;
									cloned.Add(limitClone);
									if (attachmentWithLimit is Designation designationItem)
									{
										if (designationItem.Attributes?.IsReadOnly == true)
											designationItem.Attributes.IsReadOnly = false;
										// If the cloned limit's highlighter no longer exists, the
										// code searches scenes before the insertion point, nearest
										// first, for a designation with a valid highlighter. If
										// none is found it takes the first toolkit highlighter,
										// and otherwise keeps the old id. For example, toIndex 3
										// checks scenes 2, 1 and then 0.
										IReadOnlyArray<Highlighter> highlighterValues = TranscriptToolkit.Highlighters;
										if (!highlighterValues.Any(h => h.Id == limitClone.HighlighterId))
										{
											// Copy most recent (one before insertion point) or inherit first highlighter
											Designation relativeMedia = (target.Children.OfType<ISceneRecord>().Take(toIndex).Reverse()
												.FirstOrDefault(r => ((IRecordWithAttachment)r).Attachment is Designation d && highlighterValues.Any(h => h.Id == d.Limit?.HighlighterId))
												?.Attachment as Designation);
											limitClone.HighlighterId = relativeMedia?.Limit?.HighlighterId ?? highlighterValues.FirstOrDefault()?.Id ?? limitClone.HighlighterId;
										}
									}
								}
								// The attachment's children are cloned into the media clone with
								// display orders reassigned, and the clone is queued so those
								// children are saved with it.
								if (attachment is IParentRecord attachmentParent && attachment.HasChildren)
								{
									await attachmentParent.LoadChildren(repo);
									IReadOnlyArray<IRecord> cloneChildren = attachmentParent.Children.ReadOnly.SelectToReadOnly(l => l.Clone(true, true));
									((IIndexedList)((IParentRecord)parentMedia).Children).SetItems(cloneChildren);
									((IChildRecordListBase)((IParentRecord)parentMedia).Children).ReassignDisplayOrder();
									cloned.AddRange(cloneChildren);
									saveFirst.Add(parentMedia);
								}
							}
						}
						childWithAttachment.Attachment = parentMedia;
						copiedChildren.Add(newChild);
					}
					else
					{
						IChildRecord newChild = null;
						// For non-media sources it tries the record itself, then its non-recursive
						// attachment, then its recursive attachment, looking for a child record
						// the target accepts.
						if (entity is IChildRecord entityChild && target.CanHaveChild(entityChild))
							newChild = entityChild;
						else if (Record.GetAttachmentOrSelf(entity, recursive: false) is IChildRecord attachmentEntityChild && target.CanHaveChild(attachmentEntityChild))
							newChild = attachmentEntityChild;
						else if (Record.GetAttachmentOrSelf(entity, recursive: true) is IChildRecord syncEntityChild && target.CanHaveChild(syncEntityChild))
							newChild = syncEntityChild;
						if (newChild != null)
						{
							IChildRecord newClonedChild;
							// Annotations copied into annotatable targets go through the
							// registrar, under the target's L2 media or else the annotation's own
							// parent.
							if (target.IsOfAnyType<IAnnotateableRecord, IAnnotationRecord>() && entity is IAnnotationRecord annotation)
							{
								IAnnotateableRecord parent = (IAnnotateableRecord)(((IMediaRecord)target).FindL2Media() ?? ((IL3Media)annotation).Parent);
								newClonedChild = await caseContext.MediaRegistrar.CopyAnnotationRecord(annotation, parent, toIndex, repo);
							}
							else
							{
								newClonedChild = target.CreateChild();
								if (newClonedChild is ISceneRecord newSceneChild)
									newSceneChild.SetDefaults(OblaRoContext.AppSettings);
								if (newClonedChild is IAdmittableRecord newChildAdmittable && target is IAdmittableRecord targetAdmittable)
									newChildAdmittable.AdmittedOn = targetAdmittable.AdmittedOn;
								newClonedChild.Parent = target;
								entity.CopyTo(newClonedChild);
							}
							copiedChildren.Add(newClonedChild);
						}
						else if (entity is IScriptRecord && target is IScriptRecord)
							foreach (ICaseRecord child in ((IScriptRecord)entity).Children.ReadOnly.ToReadOnly())
							{
								Guard.IsTrue(child.CanHaveParent(target));
								IChildRecord newScriptChild = target.CreateChild();
								if (newScriptChild is ISceneRecord newSceneChild)
									newSceneChild.SetDefaults(OblaRoContext.AppSettings);
								if (newScriptChild is IAdmittableRecord newChildAdmittable && target is IAdmittableRecord targetAdmittable)
									newChildAdmittable.AdmittedOn = targetAdmittable.AdmittedOn;
								newScriptChild.Parent = target;
								child.CopyTo(newScriptChild);
								copiedChildren.Add(newScriptChild);
							}
					}
				}
				// Nothing was copyable, so an empty result is returned and no changes are
				// committed.
				if (copiedChildren.Count == 0)
					return ReadOnlyArray<ICaseRecord>.Empty;
				status.SetPercentComplete(0.75f);
				// Phantom copies under a parent media record have their BarcodeId cleared to 0.
				if (target is IParentMediaRecord)
					foreach (IChildMediaRecord pastedNode in copiedChildren.Where(c => c.IsPhantom).Cast<IChildMediaRecord>())
						pastedNode.BarcodeId = 0;
				status.SetPercentComplete(0.85f);
				status.Message = "Saving changes...";
				// The cloned media are inserted before the loop below reads their DatabaseId
				// values into the scenes' and links' SourceId fields.
				await repo.Insert(cloned.AsReadOnlyArray());
				foreach (IChildRecord childEntity in copiedChildren)
				{
					if (childEntity is ISceneRecord childSceneRecord && childSceneRecord.Attachment is { } attachmentRecord)
					{
						childSceneRecord.SourceId = attachmentRecord.DatabaseId.ToString();
						childSceneRecord.SourceType = attachmentRecord.MediaType;
					}
					if (childEntity is Link childLinkRecord && childLinkRecord.Attachment is { } linkAttachment)
					{
						childLinkRecord.SourceId = linkAttachment.DatabaseId.ToString();
						childLinkRecord.SourceType = linkAttachment.MediaType;
					}
					if (childEntity is Notebook childNotebookRecord && childNotebookRecord.Attachment is { } notebookAttachment)
						childNotebookRecord.Name = notebookAttachment.DatabaseId.ToString();
				}
				using (TimedLocker.Lock(target.Children.SyncRoot))
				{
					// Copies already present in the target's children are skipped, so none is
					// inserted twice. The index is clamped only when there is something to insert.
					List<IChildRecord> insertCopies = copiedChildren.Except(target.Children.OfType<IChildRecord>()).ToList();
					if (insertCopies.Count > 0)
					{
						toIndex = toIndex.Constrain(0, target.Children.Count);
						target.Children.InsertRange(toIndex, insertCopies.AsReadOnlyArray());
					}
				}
				IReadOnlyArray<IChildRecord> updatedNodes = target.Children.ReassignDisplayOrder();
				await repo.Save(copiedChildren.AsReadOnlyArray());
				status.SetPercentComplete(0.95f);
				// The target and every child whose display order changed are updated together with
				// the parents and media queued earlier, and then one commit saves it all.
				saveFirst.Add(target);
				saveFirst.AddRange(updatedNodes);
				await repo.Update(saveFirst.AsReadOnly());
				await repo.CommitChanges();
				return copiedChildren.AsReadOnlyArray();
			}
		}


		protected override void OnExpandedChanged()
		{
			// The expanded state is stored in the tree context before the base handler runs, so it
			// can be restored when the node is rebuilt.
			TreeContext.SaveExpandedState(this);
			base.OnExpandedChanged();
		}

		protected override void OnParentChanged()
		{
			base.OnParentChanged();
			// Restoring uses OR, so the remembered state can expand a node but never collapses one
			// that is already expanded.
			IsExpanded |= TreeContext.IsExpanded(this);
		}

		private void HandleItemChanged(object sender, EventArgs e)
		{
			OnItemChanged();
		}

		private void HandleItemDeleted(object sender, EventArgs args)
		{
			// Both direct and associated deletions remove the node from its parent's list, in the
			// background.
			IReadOnlyArray<ICaseRecord> items = Item.AsReadOnlyArrayOfWhereNotNull();
			TreeRecordList target = Parent?.Children;
			if (items.Count > 0 && target != null)
				Task.Run(() => target.TryRemoveItems(items));
		}

		/// <summary>
		/// Decides which record supplies a node's children. Scenes are parents only when they are
		/// attached to a Designation. A notebook attached to such a non-designation scene has no
		/// children. Depositions and their segments have children only with a debugger attached.
		/// Links and null have none. Otherwise the record's recursive attachment is used if it is a
		/// parent record.
		/// </summary>
		private static IParentRecord GetParentForChildItemsInternal(ICaseRecord item)
		{
			// Exception: Scene does not have children even though it's a parent
			if (item is ISceneRecord itemScene and not (ISceneRecord { Attachment: Designation }))
				return null;
			// Exception: Depending on what the notebook refers to, it might not be a parent
			if (item is Notebook { Attachment: ISceneRecord notebookScene } && notebookScene.Attachment is not Designation)
				return null;
			if (item is Deposition && !Guard.IsDebuggerAttached)
				return null;
			else if (item is DepositionSegment && !Guard.IsDebuggerAttached)
				return null;
			// Catch-all: Links cannot be parents
			else if (item is Link or null)
				return null;
			return Record.GetAttachmentOrSelf(item, recursive: true) as IParentRecord;
		}

		/// <summary>
		/// Wraps a record comparison so that nodes compare by their Items, with null nodes passing
		/// null through. A concurrent first call may build two wrappers, but TryAdd keeps only one
		/// and both behave the same.
		/// </summary>
		private static Comparison<ITreeRecordViewModel> CreateRecordItemComparer(Comparison<ICaseRecord> recordComparison)
		{
			if (Comparers.TryGetValue(recordComparison, out Comparison<ITreeRecordViewModel> nodeComparison))
				return nodeComparison;
			nodeComparison = (x, y) => recordComparison(x?.Item, y?.Item);
			Comparers.TryAdd(recordComparison, nodeComparison);
			return nodeComparison;
		}

		protected IDataContext DataContext { get; }

		protected ITranscriptToolkit TranscriptToolkit { get; }

		protected IPdfToolkit PdfToolkit { get; }

		protected IMediaProvider MediaProvider { get; }

		public IFilesystemItem NativeItem { get; private set; }

		/// <summary>
		/// Reading Level also refreshes the override whenever base reports a non-negative level.
		/// For example, base -1 with an override of 3 returns 3, except for Notebook items, which
		/// keep -1.
		/// </summary>
		public override int Level
		{
			get
			{
				int userLevel = base.Level;
				if (userLevel >= 0)
					_levelOverride = userLevel;
				else if (_levelOverride != null && Item is not Notebook)
					userLevel = _levelOverride.Value;
				return userLevel;
			}
		}

		public bool AutoLoadChildren
		{
			get => _autoLoadChildren;
			set => _autoLoadChildren = value;
		}

		public override bool IsExpandable => _isExpandableOverride ?? base.IsExpandable;

		public bool? IsExpandableOverride
		{
			get => _isExpandableOverride;
			set
			{
				// Notifications are raised for both the override and the derived IsExpandable,
				// since bindings may watch either one.
				if (!SetProperty(ref _isExpandableOverride, value, true))
					return;
				OnPropertyChanged(nameof(IsExpandableOverride));
				OnPropertyChanged(nameof(IsExpandable));
			}
		}

		public bool HasHighlighter => Highlighter != null;

		public Highlighter Highlighter
		{
			get => _highlighter;
			protected set
			{
				// HasHighlighter is derived from Highlighter, so it is notified whenever the
				// highlighter changes.
				if (!SetProperty(ref _highlighter, value, true))
					return;
				OnPropertyChanged(nameof(HasHighlighter));
				OnPropertyChanged(nameof(Highlighter));
			}
		}

		public string FilePath { get; set; }

		public bool IsSeparator
		{
			get => Item is Notebook { IsSeparator: true };
		}

		public bool IsSeparatorDouble
		{
			get => Item is Notebook { IsSeparatorDouble: true };
		}

		public bool IsNative
		{
			get => Item is Notebook { IsNative: true };
		}

		public bool IsScene
		{
			get => Item is ISceneRecord;
		}

		public bool IsAdmitted
		{
			// Requires the node to be admittable and its recursive attachment to be an admitted
			// media record. A media record that is admitted only through its parent does not
			// count.
			get => IsAdmittable && Record.GetAttachmentOrSelf(Item, recursive: true) is IMediaRecord { IsAdmitted: true };
		}

		public bool IsAdmittedByParentOnly
		{
			// True for child media that are not admittable themselves but whose admittable parent
			// is admitted.
			get =>
				Record.GetAttachmentOrSelf(Item, recursive: true) is IChildMediaRecord media
				and not IAdmittableRecord
				&& media.Parent is IAdmittableRecord { IsAdmitted: true };
		}

		public bool HasAdmittableAdjacent
		{
			// Checks this node and then its ancestors, through the parent's own value. Some record
			// kinds count as adjacent on their own: notebooks that have a parent, MediaScene and
			// Link.
			get => IsAdmittable || Parent?.IsAdmittable == true || Parent?.HasAdmittableAdjacent == true
				|| Item is Notebook dataBinder && dataBinder.HasParent
				|| Item is MediaScene
				|| Item is Link;
		}

		public bool IsAdmittable
		{
			get => Record.GetAttachmentOrSelf(Item, recursive: true) is IAdmittableRecord || IsAdmittableByParentOnly;
		}

		public bool IsAdmittableByParentOnly
		{
			get => Record.GetAttachmentOrSelf(Item, recursive: true) is IChildMediaRecord media
				and not IAdmittableRecord
				&& media.Parent is IAdmittableRecord;
		}

		public string AdmittedOnLocalFriendly
		{
			// Reads Item directly rather than its attachment, and returns null with no stamp,
			// whereas AdmittedOnLocal follows the attachment and returns an empty string.
			get => (Item as IMediaRecord)?.AdmittedOn is not { } stamp ? null : stamp.ToLocalTime().Humanize();
		}

		public string AdmittedOnLocal
		{
			// Builds the stamp text in local time. The day is the month name and day number, with
			// ", yyy" added only for stamps outside the current year. "today, " or "yesterday, "
			// goes in front where it applies. The time follows as "at h:mm" with a lowercased
			// AM/PM designator, for example "at 3:05 pm".
			get
			{
				if ((Record.GetAttachmentOrSelf(Item, recursive: true) as IMediaRecord)?.AdmittedOn is not { } stamp)
					return string.Empty;
				stamp = stamp.ToLocalTime();
				var apm = stamp.ToLocalTime().ToString("tt").ToLower();
				var yearText = stamp.Year == DateTime.Now.Year ? string.Empty : ", yyy";
				var timeText = stamp.ToString("a\\t h\\:mm ") + apm;
				var dayText = stamp.ToString("MMMM d" + yearText);
				if (stamp.IsToday())
					dayText = "today, " + dayText;
				if (stamp.IsYesterday())
					dayText = "yesterday, " + dayText;
				return dayText + " " + timeText;
			}
		}

		public bool HasTags
		{
			// Only container notebooks can report tags, and only when their attributes exist and
			// hold a non-empty tag set.
			get => Item is Notebook { IsContainer: true } dataBinder && dataBinder.Attributes?.Tags.IsEmpty == false;
		}

		public bool IsNotebook
		{
			// Native and media notebooks are excluded, so this is true only for notebooks that
			// exist purely as organizers.
			get => Item is Notebook dataBinder && !dataBinder.IsNative && !dataBinder.IsMedia;
		}

		public bool IsTargetNotebook
		{
			get => Item is Notebook { IsTargetNotebook: true } dataBinder;
		}

		/// <summary>
		/// The base members are hidden with typed casts. They assume the tree context, root and
		/// child list are the media-tree types, which CreateChildList guarantees for Children.
		/// </summary>
		public new IMediaTreeContext TreeContext
		{
			get => (IMediaTreeContext)base.TreeContext;
		}

		public new ITreeRecordRootViewModel Root
		{
			get => (ITreeRecordRootViewModel)base.Root;
		}

		public new TreeRecordList Children
		{
			get => (TreeRecordList)base.Children;
		}

		public Comparison<ITreeRecordViewModel> ChildSorter
		{
			get => _childSorter;
			protected set
			{
				if (!SetProperty(ref _childSorter, value, true))
					return;
				// Keeps the live child list's sorter in step with this property. Before the list
				// exists, InitializeChildList applies the value instead.
				if (IsChildListCreated)
					Children.Sorter = value;
				OnPropertyChanged(nameof(ChildSorter));
			}
		}

		ITreeRecordViewModel ITreeRecordViewModel.Parent
		{
			get => Parent;
		}
	}
}
