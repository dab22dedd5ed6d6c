/*
 * Abstract base view model for a tree of case records whose root items are of type TRootData, with
 * sorting, label-field toggles, clipboard copy and paste, record creation and view switching built
 * on top of the generic tree base. The constructor registers root insertion and deletion handlers
 * with the context, and these keep the top-level tree items in step with records added or removed
 * elsewhere. Loading is driven by IsOpened and AutoLoad: OnOpenedChanged and Reload decide when to
 * rebuild the tree from the repository. Every label and sort property reads and writes the shared
 * ViewModelContext.Settings object and raises change notifications for the properties that depend
 * on it.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Messaging;
using OblaRo.ViewModels.Designations;

using Humanizer;

using OblaRo.Logging;

namespace OblaRo.ViewModels.MediaTrees;

public abstract class MediaTreeViewModelBase<TRootData> : TreeViewModelBase<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel, ICaseRecord>, IMediaTreeViewModel where TRootData: class, ICaseRecord
{
   /// <summary>
   /// Runs the label exclusion during construction. ExcludedLabelFields is virtual, so a derived
   /// override executes before the derived constructor body and must not depend on fields that
   /// constructor sets. Setting AutoLoad to true here goes through its setter and calls
   /// Reload(false), which returns at once because IsOpened is still false.
   /// </summary>
   protected MediaTreeViewModelBase(IMediaTreeContextBase<TRootData> mediaTreeContext) : base(mediaTreeContext)
   {
      DisplayName = mediaTreeContext.DisplayName;
      CanSort = true;
      AutoLoad = true;

      SummaryModel = ViewModelContext.CreateSummaryModel();
      ViewModelContext.RegisterRootInsertionHandler(this, HandleRootInsertionMessage);
      ViewModelContext.RegisterRootDeletionHandler(this, HandleRootDeletionMessage);

      var eclf = ExcludedLabelFields;
      if (eclf != 0)
      {
         ViewModelContext.Settings.ExcludeLabelFields(eclf);
      }
   }

   /// <summary>
   /// Label fields a derived tree never shows. Any nonzero value is passed to
   /// Settings.ExcludeLabelFields in the constructor, and CanShowBatesNumber reads the BatesNumber
   /// bit from it.
   /// </summary>
   protected virtual MediaLabelField ExcludedLabelFields => MediaLabelField.None;
   
   /// <summary>
   /// Called for each root insertion message. Only records that are ICaseRecord are offered to
   /// TreeItems.TryAddItems, and other record types in the message are dropped.
   /// </summary>
   protected virtual Task OnRootRecordsInserted(IReadOnlyArray<IRecord> records)
   {
      return TaskHelper.InvokeAndReturnAsTask(() =>
      {
         return TreeItems.TryAddItems(records.ToReadOnlyWhereOfType<ICaseRecord>());
      });
   }
   
   /// <summary>
   /// Removes the top-level items whose record key is in the message. The keys are sorted first
   /// because List.BinarySearch only works on sorted input. For keys [7, 3] the sorted list is [3,
   /// 7], and an item with key 7 is found at index 1 and removed. An item with no record uses key
   /// -1 for the search.
   /// </summary>
   protected virtual Task OnRootRecordsDeleted(IReadOnlyArray<int> records)
   {
      return TaskHelper.InvokeAndReturnAsTask(() =>
      {
         var keys = records.ToList();
         keys.Sort();
         var items = TreeItems.Where(i => keys.BinarySearch(i.Item?.PrimaryKey ?? -1) >= 0).Select(i => i.Item);
         var removedRecords = items.WhereNotNull().ToReadOnly();
         TreeItems.TryRemoveItems(removedRecords);
      });
   }

   /// <summary>
   /// The cancellation token is not passed on, so a deletion or insertion already under way runs to
   /// completion.
   /// </summary>
   private Task HandleRootInsertionMessage(IReadOnlyArray<IRecord> records, CancellationToken token)
   {
      return OnRootRecordsInserted(records);
   }
   
   private Task HandleRootDeletionMessage(IReadOnlyArray<int> records, CancellationToken token)
   {
      return OnRootRecordsDeleted(records);
   }
   
   /// <summary>
   /// Clears the stored expanded states first, then collapses every node that is currently
   /// expanded. Notifications on each node are suspended until the scope is disposed at the end of
   /// the method, so the UI gets one burst of updates instead of one per node.
   /// </summary>
   public virtual void CollapseAllNodes()
   {
      ViewModelContext.ClearExpandedStates();
      var expanded = TreeItems.ExpandedDescendants;
      using var _ = expanded.BeginNotifySuspensionScopeOnEach(false);
      
      foreach (var i in expanded)
      {
         i.IsExpanded = false;
      }
   }
   
   /// <summary>
   /// Does nothing for a null record or a hidden tree, and otherwise marks the tree as opened,
   /// which can start a reload. By default it expands the path to the record and selects it. With
   /// doNotExpand set it instead polls for an already loaded node.
   /// </summary>
   public async Task SelectRecord(ICaseRecord record, bool bringToTop = false, bool doNotExpand = false)
   {
      if (record is null || !IsShown) return;

      IsOpened = true;
      if (!doNotExpand)
      {
         var targetNode = await TreeRoot.ExpandToRecord(record);
         TreeItems.SetItemSelection(record.AsReadOnlyArrayOf());
         targetNode?.BringIntoView(bringToTop);
         return;
      }

      // Because the pre-decrement runs before each test, triesLeft = 10 gives nine passes (9 down
      // to 1) with 250 ms each, so the wait is about 2.25 seconds at most. A node counts as a
      // match if its record or that record's attachment is equivalent to the target.
      ITreeRecordViewModel? foundNode = null;
      var triesLeft = 10;
      while (--triesLeft > 0)
      {
         await Task.Delay(250);
         foundNode = TreeRoot.FindDescendants<ITreeRecordViewModel>(n => (n.Item?.IsEquivalent(record) ?? false) || (n.Item is { } item && Record.GetAttachmentOrSelf(item, false).IsEquivalent(record))).FirstOrDefault();
         
         // Check that the children of the found node contain the record, so that a deleted record is not selected.
         if (foundNode?.Item is IParentRecord v && record is IChildRecord c && v.IsEquivalent(c.Parent) && !v.Children.Contains(c))
            continue;
         
         // The loop only stops early on a node that is among the expanded descendants of the root.
         // After nine passes, the last node found is still selected even if it never showed up
         // there.
         var isInTree = TreeRoot.Children.ExpandedDescendants.Contains(foundNode);
         if (foundNode is not null && isInTree)
            break;
      }

      if (foundNode is not null)
      {
         TreeItems.SetItemSelection(foundNode.Item.AsReadOnlyArrayOfWhereNotNull());
         foundNode.BringIntoView(bringToTop);
      }
   }
   
   /// <summary>
   /// Flips the auto-advance flag on a scene and raises a change on the node's Item so the display
   /// updates before anything is saved. The case must be held for the write, and the save is
   /// skipped when it cannot be held.
   /// </summary>
   public async Task ToggleSceneAutoAdvance(ITreeRecordViewModel vm)
   {
      var scene = vm?.Item as ISceneRecord;
      if (scene is null)
         return;

      if (!OblaRoContext.Case.TryHold(out var caseContext)) return;
      using (caseContext)
      {
         // Reads through the nullable Attributes so that a scene with no attributes counts as not
         // auto-advancing, then writes through GetAttributes().
         var isAutoAdvance = scene.Attributes?.IsAutoAdvance ?? false;
         scene.GetAttributes().IsAutoAdvance = !isAutoAdvance;
         vm.RaisePropertyChanged(nameof(vm.Item));

         await Task.Delay(250); //await 250ms to create a buffer for the double click event

         await caseContext.Repository.Write(w => w.Save(scene));
      }
   }
   
   /// <summary>
   /// Opens the view that suits the first selected record, after it has been resolved by
   /// GetAttachmentOrSelf(true). Record types with no matching case are ignored.
   /// </summary>
   public async Task ShowViewForSelectedItem()
   {
      var record = TreeItems.SelectedDescendants.FirstOrDefault()?.Item?.GetAttachmentOrSelf(true);
      switch (record)
      {
         case DesignationScript:
         {
            var args = new ShowMediaSidebarViewCommandParameter(record.AsReadOnlyArrayOfWhereNotNull());
            await Commands.ShowDesignationsSidebar.Execute(args);
            break;
         }
         case MediaScript:
         {
            var args = new ShowMediaSidebarViewCommandParameter(record.AsReadOnlyArrayOfWhereNotNull());
            await Commands.ShowMediaScriptsSidebar.Execute(args);
            break;
         }
         // This case has to come before the plain Notebook case. C# rejects a case that an earlier
         // case already covers, so the general Notebook case could not come first. Native
         // notebooks open their file in the default application, and the displays are blanked only
         // when that open reports success.
         case Notebook { IsNative: true } n:
         {
            var path = n.GetAbsoluteNativeFilePath();
            if (path is null)
               break;
            
            var filename = Path.GetFileName(path);
            if (ViewModelContext.FileManager.IsFile(path))
            {
               if (ViewModelContext.FileManager.OpenInDefaultApp(path))
               {
                  ViewModelContext.AppMessenger.Notify($"Opening '{filename}'...");
                  await NativeFilePresentation.BlankDisplays(NavigationService.Presentation);
               }
            }
            else
            {
               ViewModelContext.AppMessenger.Notify($"File not found: '{filename}'.");
            }
            break;
         }

         case Notebook:
         {
            var args = new ShowMediaSidebarViewCommandParameter(record.AsReadOnlyArrayOfWhereNotNull());
            await Commands.ShowNotebooksSidebar.Execute(args);
            break;
         }
         // Shows the transcript viewer first and then the designation editor, with each command
         // awaited before the next one runs.
         case Deposition or DepositionSegment or Designation:
            await Commands.ShowViewType.Execute(typeof(ITranscriptViewerViewModel));
            await Commands.ShowViewType.Execute(typeof(IDesignationEditorViewModel));
            break;
         
         case Document or Page or Treatment or Audiovisual or AudiovisualSegment or Clip:
            await Commands.ShowViewerView.Execute();
            break;
      }
   }

   /// <summary>
   /// Copies the selection but leaves out any IHasLimit record whose Limit is null. With three
   /// items selected and one of them an unlimited clip, two are copied and Humanizer produces
   /// "Copied 2 items to the clipboard.".
   /// </summary>
   public async Task CopySelected()
   {
      var items = this.SelectedItems;
      var copied = items.Where(c => c is not IHasLimit limit || limit.Limit is not null).ToReadOnly();
      await ViewModelContext.Clipboard.Set(copied);
      ViewModelContext.AppMessenger.Notify($"Copied {"item".ToQuantity(copied.Count)} to the clipboard.");
   }

   /// <summary>
   /// Acts only on the first selected Page. Its child records are read from the repository while
   /// the case is held, and those children go to the clipboard instead of the page itself.
   /// </summary>
   public async Task CopyAnnotations()
   {
      var items = this.SelectedItems;
      var page = this.SelectedItems.OfType<Page>().FirstOrDefault();
      if (page is null) return;
      if (!ViewModelContext.Case.TryHold(out var caseContext)) return;
      using (caseContext)
      {
         var treatments = await page.GetChildren(caseContext.Repository);
         await ViewModelContext.Clipboard.Set(treatments);
         ViewModelContext.AppMessenger.Notify($"Copied {"item".ToQuantity(items.Count)} to the clipboard.");
      }
   }

   /// <summary>
   /// Pastes only the Treatment records from the clipboard into the first selected node's child
   /// parent, at index ChildCount, which appends them. A parent with four children gets the new
   /// ones at index 4. A notification appears only if AcceptPaste reports at least one pasted
   /// record.
   /// </summary>
   public async Task PasteAnnotations()
   {
      var clipboardItems = ViewModelContext.Clipboard.GetRecords();
      if (!clipboardItems.Success || clipboardItems.Value.Count == 0) return;
      var toPaste = clipboardItems.Value.ToReadOnlyWhereOfType<Treatment>();

      var target = TreeItems.SelectedDescendants.FirstOrDefault();
      if (target?.GetParentForChildItems() is IParentRecord parent)
      {
         var atIndex = parent.ChildCount;
         var pasted = await target.AcceptPaste(atIndex, toPaste);
         if (pasted.Count > 0)
         {
            var at = target?.Item is { } targetItem ? " into " + Record.GetLabel(targetItem) : "";
            ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{at}.");
         }
      }
   }
   /// <summary>
   /// Mirrors CopyAnnotations for the first selected AudiovisualSegment. Only child clips that have
   /// a Limit are copied, and the count in the message is the number copied.
   /// </summary>
   public async Task CopyClips()
   {
      var items = this.SelectedItems;
      var aud = this.SelectedItems.OfType<AudiovisualSegment>().FirstOrDefault();
      if (aud is null) return;
      if (!ViewModelContext.Case.TryHold(out var caseContext)) return;
      using (caseContext)
      {
         var clips = await aud.GetChildren(caseContext.Repository);
         var copied = clips.Where(c => c.Limit is not null).ToReadOnly();
         await ViewModelContext.Clipboard.Set(copied);
         ViewModelContext.AppMessenger.Notify($"Copied {"item".ToQuantity(copied.Count)} to the clipboard.");
      }
   }

   /// <summary>
   /// Same flow as PasteAnnotations, but only Clip records from the clipboard are offered to the
   /// target.
   /// </summary>
   public async Task PasteClips()
   {
      var clipboardItems = ViewModelContext.Clipboard.GetRecords();
      if (!clipboardItems.Success || clipboardItems.Value.Count == 0) return;
      var toPaste = clipboardItems.Value.ToReadOnlyWhereOfType<Clip>();

      var target = TreeItems.SelectedDescendants.FirstOrDefault();
      if (target?.GetParentForChildItems() is IParentRecord parent)
      {
         var atIndex = parent.ChildCount;
         var pasted = await target.AcceptPaste(atIndex, toPaste);
         if (pasted.Count > 0)
         {
            var at = target?.Item is { } targetItem ? " into " + Record.GetLabel(targetItem) : "";
            ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{at}.");
         }
      }
   }
   
   /// <summary>
   /// Appends every ICaseRecord on the clipboard to the end of the first selected node's child
   /// parent. The target node itself decides in AcceptPaste which records it accepts.
   /// </summary>
   public async Task PasteIntoSelection()
   {
      var clipboardItems = ViewModelContext.Clipboard.GetRecords();
      if (!clipboardItems.Success || clipboardItems.Value.Count == 0) return;
      var toPaste = clipboardItems.Value.ToReadOnlyWhereOfType<ICaseRecord>();

      var target = TreeItems.SelectedDescendants.FirstOrDefault();
      if (target?.GetParentForChildItems() is IParentRecord parent)
      {
         var atIndex = parent.ChildCount;
         var pasted = await target.AcceptPaste(atIndex, toPaste);
         if (pasted.Count > 0)
         {
            var at = target?.Item is { } targetItem ? " into " + Record.GetLabel(targetItem) : "";
            ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{at}.");
         }
      }
   }

   /// <summary>
   /// Inserts in front of the first selected node, inside that node's parent view model. Pasting is
   /// allowed when that parent has a record that can take children, or when the root accepts drops
   /// and every record is a notebook that needs no attachment. If the selected node is at index 2,
   /// the paste goes to index 2 and the selected node moves down.
   /// </summary>
   public async Task PasteBeforeSelection()
   {
      var clipboardItems = ViewModelContext.Clipboard.GetRecords();
      if (!clipboardItems.Success || clipboardItems.Value.Count == 0) return;
      var toPaste = clipboardItems.Value.ToReadOnlyWhereOfType<ICaseRecord>();

      var lastVm = TreeItems.SelectedDescendants.FirstOrDefault();
      var target = lastVm?.Parent;
      var isParentVm = target?.GetParentForChildItems() is IParentRecord;
      var isRootVm = TreeRoot.IsDropAllowedInRoot && toPaste.All(r => r is Notebook { IsAttachmentRequired: false });

      if (lastVm is not null && (isParentVm || isRootVm))
      {
         // IndexOf returns -1 when the node is not among the parent's children, and the paste is
         // then skipped.
         var atIndex = target!.Children.IndexOf(lastVm);
         if (atIndex >= 0)
         {
            var pasted = await target.AcceptPaste(atIndex, toPaste);
            if (pasted.Count > 0)
            {
               var at = target?.Item is { } targetItem ? " into " + Record.GetLabel(targetItem) : "";
               ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{at}.");
            }
         }
      }
   }

   /// <summary>
   /// Uses the last selected node instead of the first and pastes at its index plus one. A node at
   /// index 2 gets the new records at index 3.
   /// </summary>
   public async Task PasteAfterSelection()
   {
      var clipboardItems = ViewModelContext.Clipboard.GetRecords();
      if (!clipboardItems.Success || clipboardItems.Value.Count == 0) return;
      var toPaste = clipboardItems.Value.ToReadOnlyWhereOfType<ICaseRecord>();

      var lastVm = TreeItems.SelectedDescendants.LastOrDefault();
      var target =lastVm?.Parent;
      var isParentVm = target?.GetParentForChildItems() is IParentRecord;
      var isRootVm = TreeRoot.IsDropAllowedInRoot && toPaste.All(r => r is Notebook { IsAttachmentRequired: false });
      
      if (lastVm is not null && (isParentVm || isRootVm))
      {
         var atIndex = target!.Children.IndexOf(lastVm);
         if (atIndex >= 0)
         {
            var pasted = await target.AcceptPaste(atIndex + 1, toPaste);
            if (pasted.Count > 0)
            {
               var at = target?.Item is { } targetItem ? " into " + Record.GetLabel(targetItem) : "";
               ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{at}.");
            }
         }
      }
   }
   
   /// <summary>
   /// Rebuilds the tree only when it is opened and a reset is needed. The work runs on the thread
   /// pool. The result of TryHold is ignored, so caseContext can be null, and a using statement on
   /// null simply skips disposal.
   /// </summary>
   public virtual async Task Reload(bool forceRefresh)
   {
      if (!IsOpened) return;
      await TaskHelper.InvokeOnThreadPool(async () =>
      {
         ViewModelContext.Case.TryHold(out var caseContext);
         using (caseContext)
         {
            // A reset is needed when forced, when the tree is empty or when no case is held.
            // Otherwise the repository count for the root source is compared with the tree: with
            // 12 items shown and 13 stored, the tree is rebuilt.
            var requireReset = forceRefresh || TreeItems.Count == 0 || caseContext is null;
            if (!requireReset)
            {
               var current = await caseContext!.Repository.Read(r => r.Count(TreeRoot.RecordSource));
               requireReset = TreeItems.Count != current;
            }

            if (!requireReset) return;

            TreeRoot.ClearChildren();
            // With no case the tree stays cleared and is not refreshed, and no "Loaded" message is
            // shown.
            if (caseContext is null) return;
            await TreeRoot.Refresh();

            ViewModelContext.AppMessenger.Notify($"Loaded {DisplayName}.");
         }
      });
   }
   
   /// <summary>
   /// Writes a new record to the repository and returns false only if the user cancels the edit
   /// dialog. For media records from a media source, the Id and Name are first changed to the first
   /// ones not yet used, and a blank Id starts the search from "1".
   /// </summary>
   public async Task<bool> TryAddRecord(ICaseRecord record, IParentRecord? addToParent, int? atIndex, ICaseContext caseContext)
   {
      var source = caseContext.Repository.GetSource(record);
      if (record is IL1Media media && source is IMediaRecordSource)
      {
         var id = media.Id;
         var name = media.Name;
         if (string.IsNullOrWhiteSpace(id)) id = "1";
         using (var readContext = await caseContext.Repository.OpenRead())
         {
            media.Id = await BarcodeHelper.GetFirstAvailableId(id, readContext);
            if (!string.IsNullOrWhiteSpace(name))
            {
               media.Name = await TranscriptToolkit.GetFirstAvailableName(name, readContext);
            }
         }
      }

      // Notebooks and IL1Media records go through the edit dialog. Any result other than Yes
      // abandons the add before the read-write repository is opened, so nothing is written.
      if (record is Notebook or IL1Media)
      {
         var model = ViewModelContext.CreateEditRecordModel(caseContext);
         model.Record = record;
         var result = await model.ShowDialog();
         if (result != DialogResult.Yes) return false;
      }

      using var repo = await caseContext.Repository.OpenReadWrite();
      // A non-container notebook cannot hold the record, so the record is placed after it in the
      // notebook's parent. If the notebook's index is 3, the insert goes to index 4. A negative
      // index is left as it is.
      if (addToParent is Notebook { IsContainer: false } notebook)
      {
         var index = await notebook.GetChildIndex(repo);
         atIndex = index;
         if (atIndex >= 0) atIndex++;
         addToParent = notebook?.Parent;
      }
      
      // Three paths: a child record that the parent can hold is inserted at atIndex, or appended
      // when atIndex is null; a notebook with no parent becomes a root notebook at atIndex or -1;
      // anything else gets a plain Insert. All three paths are committed together.
      if (addToParent is not null && record is IChildRecord c && addToParent.CanHaveChild(c))
      {
         await repo.InsertChildren(addToParent, atIndex ?? addToParent.ChildCount, c.AsReadOnlyArrayOf());
      }
      else if (record is Notebook n && addToParent is null)
      {
         await repo.InsertRootNotebooks(atIndex ?? -1, n.AsReadOnlyArrayOf());
      }
      else
      {
         await repo.Insert(record);
      }
      
      await repo.CommitChanges();
      return true;
   }
   
   /// <summary>
   /// Creates a TRootData record with the given name and optional Id, picks a parent from a single
   /// selection, and adds it through TryAddRecord. It returns null when no case is held or the add
   /// is cancelled. On success it expands to the new record and selects it.
   /// </summary>
   protected async Task<TRootData> AddRecord(string defaultName, string? defaultId = null)
   {
      if (!ViewModelContext.Case.TryHold(out var caseContext)) return null!;
      using (caseContext)
      {
         var newRecord = caseContext.Repository.CreateRecord<TRootData>();
         newRecord.Name = defaultName;
         if (newRecord is IL1Media media && !string.IsNullOrWhiteSpace(defaultId))
            media.Id = defaultId;

         var selectedItems = TreeItems.SelectedDescendants;
         IParentRecord? parentRecord = null;
         int? groupIndex = null;
         // A parent is chosen only when exactly one node is selected and the new record is a child
         // type. With two or more nodes selected, the record is added without a parent.
         if (selectedItems.Count is 1 && newRecord is IChildRecord child)
         {
            // Check if selected record or its attachment is a parent of this child
            switch (selectedItems[0].Item?.GetAttachmentOrSelf(false))
            {
               case IParentRecord parent when parent.CanHaveChild(newRecord):
                  //Set reference and attachment data for the selected parent record in newly created child record
                  parentRecord = parent;
                  child.ParentPrimaryKey = parent.PrimaryKey;
                  groupIndex = parent.ChildCount;
                  break;
               default:
                  //If selected vm is a parent, insert the child into that parent if child can be a child there
                  parentRecord = selectedItems[0].Item as IParentRecord;
                  if (parentRecord is not null && parentRecord.CanHaveChild(newRecord))
                  {
                     child.ParentPrimaryKey = parentRecord.PrimaryKey;
                     groupIndex = parentRecord.ChildCount;
                  }
                  break;
            }
         }

         var addToParent = await TryAddRecord(newRecord, parentRecord, groupIndex, caseContext);
         if (!addToParent) return null!;

         await TreeRoot.ExpandToRecord(newRecord);
         TreeItems.SetItemSelection(newRecord.AsReadOnlyArrayOf());
         return newRecord;
      }
   }
   
   /// <summary>
   /// Finds every node whose record, or whose record's attachment, is equivalent to any of the
   /// given records, through IsNodeForRecord.
   /// </summary>
   protected virtual IReadOnlyArray<ITreeRecordViewModel> FindNodes(IReadOnlyArray<IRecord> records)
   {
      return TreeRoot.FindDescendants<ITreeRecordViewModel>(d => 
               records.Any(r => IsNodeForRecord(r, d)));
   }

   /// <summary>
   /// A null node or a node without a record never matches. The attachment is resolved with
   /// GetAttachmentOrSelf(item, false) before it is compared.
   /// </summary>
   protected bool IsNodeForRecord(IRecord record, ITreeRecordViewModel node) 
   { 
      var item = node?.Item; 
      return item is not null && 
             (record.IsEquivalent(Record.GetAttachmentOrSelf(item, false))  
              || record.IsEquivalent(item));
   }

   /// <summary>
   /// Dropping is allowed exactly while the tree is opened. A reload, which is not forced, starts
   /// only when the tree is opened and AutoLoad is on.
   /// </summary>
   protected Task OnOpenedChanged()
   {
      IsDropAllowed = IsOpened;
      return IsOpened && AutoLoad ? Reload(false) : Task.CompletedTask;
   }

   /// <summary>
   /// Subscribes to sort and label changes while the view is shown. OnViewDisappeared removes the
   /// same handlers, so the two calls must stay paired or the handlers build up. The reload runs
   /// without being awaited, and its faults go to HandleFaulted.
   /// </summary>
   protected override void OnViewAppeared()
   {
      base.OnViewAppeared();
      ViewModelContext.Settings.SortChanged += HandleSortSettingChanged;
      ViewModelContext.Settings.LabelChanged += HandleLabelSettingChanged;
      if (AutoLoad) Reload(false).HandleFaulted();
   }

   protected override void OnViewDisappeared()
   {
      ViewModelContext.Settings.SortChanged -= HandleSortSettingChanged;
      ViewModelContext.Settings.LabelChanged -= HandleLabelSettingChanged;
      base.OnViewDisappeared();
   }

   /// <summary>
   /// Skips everything, including the base handling, while the tree is closed or hidden. The
   /// summary and every Can* property depend on the selection, so they are updated here.
   /// </summary>
   protected override void OnSelectionChanged()
   {
      if (!IsOpened || !IsVisible) return;
      
      base.OnSelectionChanged();
      SummaryModel.Records = TreeItems.SelectedDescendants.SelectToReadOnlyWhereNotNull(i => i.Item);
      OnPropertyChanged(nameof(CanCopy));
      OnPropertyChanged(nameof(CanPaste));
      OnPropertyChanged(nameof(CanPasteBeforeSelection));
      OnPropertyChanged(nameof(CanPasteAfterSelection));
      OnPropertyChanged(nameof(CanCopyAnnotations));
      OnPropertyChanged(nameof(CanPasteAnnotations));
      OnPropertyChanged(nameof(CanCopyClips));
      OnPropertyChanged(nameof(CanPasteClips));
   }

   /// <summary>
   /// Clears the expanded states, the summary and the nodes, then reapplies the opened state. That
   /// resets IsDropAllowed and, if the tree is still opened with AutoLoad on, runs a reload that
   /// finds no case and leaves the tree empty.
   /// </summary>
   protected override async Task OnCaseClosed(CaseClosedMessage msg)
   {
      await base.OnCaseClosed(msg);
      ViewModelContext.ClearExpandedStates();
      SummaryModel.Clear();
      TreeRoot.ClearChildren();
      await OnOpenedChanged();
   }

   protected override async Task OnCaseOpened(CaseOpenedMessage msg)
   {
      await base.OnCaseOpened(msg);
      await OnOpenedChanged();
   }

   /// <summary>
   /// If any of the four levels shows no field at all, Barcode is added to all four levels, not
   /// only to the empty ones. With L1 set to Name and L2 set to None, both L1 and L2 end up
   /// including Barcode.
   /// </summary>
   private void EnsureMinimumLabel()
   {
      // Make sure at least Barcode is shown
      if (ViewModelContext.Settings.L1LabelFields == MediaLabelField.None ||
          ViewModelContext.Settings.L2LabelFields == MediaLabelField.None ||
          ViewModelContext.Settings.L3LabelFields == MediaLabelField.None ||
          ViewModelContext.Settings.L4LabelFields == MediaLabelField.None)
      {
         ViewModelContext.Settings.L1LabelFields |= MediaLabelField.Barcode;
         ViewModelContext.Settings.L2LabelFields |= MediaLabelField.Barcode;
         ViewModelContext.Settings.L3LabelFields |= MediaLabelField.Barcode;
         ViewModelContext.Settings.L4LabelFields |= MediaLabelField.Barcode;
      }

      OnPropertyChanged(nameof(MediaLabelHasBarcode));
   }

   /// <summary>
   /// Called by the settings object's event. Exceptions are logged here so that they do not
   /// propagate back to the code that raised the event.
   /// </summary>
   private void HandleLabelSettingChanged(object? sender, EventArgs e)
   {
      try
      {
         OnPropertyChanged(nameof(L1LabelHasBarcode));
         OnPropertyChanged(nameof(MediaLabelHasName));
         OnPropertyChanged(nameof(L2LabelHasBatesNumber));
      }
      catch (Exception ex)
      {
         Log.Handle(ex);
      }
   }

   /// <summary>
   /// Re-sorts the tree with the new settings before raising the direction properties.
   /// </summary>
   private void HandleSortSettingChanged(object? sender, EventArgs e)
   {
      try
      {
         TreeRoot.RefreshSorter();
         OnPropertyChanged(nameof(IsL1SortedAscending));
         OnPropertyChanged(nameof(IsL1SortedDescending));
      }
      catch (Exception ex)
      {
         Log.Handle(ex);
      }
   }
   
   /// <summary>
   /// Sets or clears only the Barcode bit of level 1, and only when the value actually changes.
   /// </summary>
   public bool L1LabelHasBarcode
   {
      get
      {
         return (ViewModelContext.Settings.L1LabelFields & MediaLabelField.Barcode) != 0;
      }
      set
      {
         if (L1LabelHasBarcode != value)
         {
            ViewModelContext.Settings.L1LabelFields = value ? ViewModelContext.Settings.L1LabelFields | MediaLabelField.Barcode : ViewModelContext.Settings.L1LabelFields & ~MediaLabelField.Barcode;
         }
      }
   }

   /// <summary>
   /// True when Barcode is shown on any level, and setting it applies to all four levels. Clearing
   /// it can be undone by EnsureMinimumLabel: if L2 showed only Barcode, L2 becomes None and
   /// Barcode is added back to every level, so the property reads true again.
   /// </summary>
   public bool MediaLabelHasBarcode
   {
      get
      {
         return (ViewModelContext.Settings.L1LabelFields & MediaLabelField.Barcode) != 0 ||
                (ViewModelContext.Settings.L2LabelFields & MediaLabelField.Barcode) != 0 ||
                (ViewModelContext.Settings.L3LabelFields & MediaLabelField.Barcode) != 0 ||
                (ViewModelContext.Settings.L4LabelFields & MediaLabelField.Barcode) != 0;
      }
      set
      {
         if (value)
         {
            ViewModelContext.Settings.L1LabelFields |= MediaLabelField.Barcode;
            ViewModelContext.Settings.L2LabelFields |= MediaLabelField.Barcode;
            ViewModelContext.Settings.L3LabelFields |= MediaLabelField.Barcode;
            ViewModelContext.Settings.L4LabelFields |= MediaLabelField.Barcode;
         }
         else
         {
            ViewModelContext.Settings.L1LabelFields &= ~MediaLabelField.Barcode;
            ViewModelContext.Settings.L2LabelFields &= ~MediaLabelField.Barcode;
            ViewModelContext.Settings.L3LabelFields &= ~MediaLabelField.Barcode;
            ViewModelContext.Settings.L4LabelFields &= ~MediaLabelField.Barcode;
         }
         EnsureMinimumLabel();
         OnPropertyChanged(nameof(MediaLabelHasBarcode));
      }
   }

   /// <summary>
   /// Same pattern as MediaLabelHasBarcode for the Name bit. Clearing Name from a level that showed
   /// only Name leaves that level empty, and Barcode is then added to all levels.
   /// </summary>
   public bool MediaLabelHasName
   {
      get
      {
         return (ViewModelContext.Settings.L1LabelFields & MediaLabelField.Name) != 0 ||
                (ViewModelContext.Settings.L2LabelFields & MediaLabelField.Name) != 0 ||
                (ViewModelContext.Settings.L3LabelFields & MediaLabelField.Name) != 0 ||
                (ViewModelContext.Settings.L4LabelFields & MediaLabelField.Name) != 0;
      }
      set
      {
         if (value)
         {
            ViewModelContext.Settings.L1LabelFields |= MediaLabelField.Name;
            ViewModelContext.Settings.L2LabelFields |= MediaLabelField.Name;
            ViewModelContext.Settings.L3LabelFields |= MediaLabelField.Name;
            ViewModelContext.Settings.L4LabelFields |= MediaLabelField.Name;
         }
         else
         {
            ViewModelContext.Settings.L1LabelFields &= ~MediaLabelField.Name;
            ViewModelContext.Settings.L2LabelFields &= ~MediaLabelField.Name;
            ViewModelContext.Settings.L3LabelFields &= ~MediaLabelField.Name;
            ViewModelContext.Settings.L4LabelFields &= ~MediaLabelField.Name;
         }
         EnsureMinimumLabel();
         OnPropertyChanged(nameof(MediaLabelHasName));
      }
   }

   /// <summary>
   /// Toggles Bates numbers on level 2 only. EnsureMinimumLabel and the change notification run
   /// even when the value is unchanged.
   /// </summary>
   public bool L2LabelHasBatesNumber
   {
      get
      {
         return (ViewModelContext.Settings.L2LabelFields & MediaLabelField.BatesNumber) != 0;
      }
      set
      {
         if (L2LabelHasBatesNumber != value)
         {
            ViewModelContext.Settings.L2LabelFields = value ? ViewModelContext.Settings.L2LabelFields | MediaLabelField.BatesNumber : ViewModelContext.Settings.L2LabelFields & ~MediaLabelField.BatesNumber;
         }
         EnsureMinimumLabel();
         OnPropertyChanged(nameof(L2LabelHasBatesNumber));
      }
   }

   public virtual bool CanShowName => true;
   /// <summary>
   /// False when a derived tree lists BatesNumber among its excluded label fields.
   /// </summary>
   public virtual bool CanShowBatesNumber => (ExcludedLabelFields & MediaLabelField.BatesNumber) is 0;
   
   /// <summary>
   /// Behaves like a radio button: setting false, or setting true when Name is already the sort
   /// field, does nothing. CanSortByAlphanumeric is read before the field changes. Switching from a
   /// date field to Name therefore forces ascending order, while switching from Barcode keeps the
   /// current direction.
   /// </summary>
   public bool IsL1SortedOnName
   {
      get
      {
         return ViewModelContext.Settings.L1SortField == MediaSortField.Name;
      }
      set
      {
         if (value && value != IsL1SortedOnName)
         {
            if (!CanSortByAlphanumeric) IsL1SortedAscending = true;
                        
            ViewModelContext.Settings.L1SortField = MediaSortField.Name;
            OnPropertyChanged(nameof(IsL1SortedOnName));
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
         }
      }
   }

   /// <summary>
   /// Same rule as IsL1SortedOnName: coming from a date field, or with CanSort off, the direction
   /// is reset to ascending.
   /// </summary>
   public bool IsL1SortedOnBarcode
   {
      get
      {
         return ViewModelContext.Settings.L1SortField == MediaSortField.Barcode;
      }
      set
      {
         if (value && value != IsL1SortedOnBarcode)
         {
            if (!CanSortByAlphanumeric) IsL1SortedAscending = true;
            
            ViewModelContext.Settings.L1SortField = MediaSortField.Barcode;
            OnPropertyChanged(nameof(IsL1SortedOnName));
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
         }
      }
   }

   /// <summary>
   /// The date counterpart of the alphanumeric fields. Switching to Modified from Name or Barcode
   /// forces descending order, and switching from another date field keeps the current direction.
   /// </summary>
   public bool IsL1SortedOnLastModified
   {
      get
      {
         return ViewModelContext.Settings.L1SortField == MediaSortField.Modified;
      }
      set
      {
         if (value && value != IsL1SortedOnLastModified)
         {
            if (!CanSortByDate) IsL1SortedDescending = true;
            
            ViewModelContext.Settings.L1SortField = MediaSortField.Modified;
            OnPropertyChanged(nameof(IsL1SortedOnName));
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
         }
      }
   }

   /// <summary>
   /// Same rule as IsL1SortedOnLastModified, applied to the admitted date.
   /// </summary>
   public bool IsL1SortedOnDateAdmitted
   {
      get
      {
         return ViewModelContext.Settings.L1SortField == MediaSortField.AdmittedDate;
      }
      set
      {
         if (value && value != IsL1SortedOnDateAdmitted)
         {
            if (!CanSortByDate) IsL1SortedDescending = true;

            ViewModelContext.Settings.L1SortField = MediaSortField.AdmittedDate;
            OnPropertyChanged(nameof(IsL1SortedOnName));
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
         }
      }
   }

   /// <summary>
   /// Ascending and descending are two views of the one IsL1SortAscending setting, so both
   /// properties are raised on every set.
   /// </summary>
   public bool IsL1SortedAscending 
   { 
      get
      {
         return ViewModelContext.Settings.IsL1SortAscending;
      }
      set
      {
         ViewModelContext.Settings.IsL1SortAscending = value;
         OnPropertyChanged(nameof(IsL1SortedDescending));
         OnPropertyChanged(nameof(IsL1SortedAscending));
      }
   }

   public bool IsL1SortedDescending 
   { 
      get
      {
         return !ViewModelContext.Settings.IsL1SortAscending;
      }
      set
      {
         ViewModelContext.Settings.IsL1SortAscending = !value;
         OnPropertyChanged(nameof(IsL1SortedAscending));
         OnPropertyChanged(nameof(IsL1SortedDescending));
      }
   }

   public bool CanSortByAlphanumeric => CanSort && (IsL1SortedOnBarcode || IsL1SortedOnName);
   public bool CanSortByDate => CanSort && (IsL1SortedOnLastModified || IsL1SortedOnDateAdmitted);
   /// <summary>
   /// True only when the root record type implements IAdmittableRecord, and CanSort is on. This is
   /// checked on the type, not on individual records.
   /// </summary>
   public bool CanSortByAdmitted => CanSort && typeof(IAdmittableRecord).IsAssignableFrom(typeof(TRootData));

   /// <summary>
   /// Returns early when SetProperty reports no change. Otherwise it raises the derived Can*
   /// properties as well as CanSort.
   /// </summary>
   public bool CanSort
   {
      get => _canSort;
      set
      {
         if (!Notifier.SetProperty(ref _canSort, value)) return;
         OnPropertyChanged(nameof(CanSortByAlphanumeric));
         OnPropertyChanged(nameof(CanSortByDate));
         OnPropertyChanged(nameof(CanSortByAdmitted));
         OnPropertyChanged(nameof(CanSort));
      }
   }

   /// <summary>
   /// A real change triggers OnOpenedChanged without awaiting it, so opening can start a reload.
   /// Its faults go to HandleFaulted.
   /// </summary>
   public bool IsOpened
   {
      get => _isOpened;
      set
      {
         if (!Notifier.SetProperty(ref _isOpened, value)) return;
         OnOpenedChanged().HandleFaulted();
         OnPropertyChanged(nameof(IsOpened));
      }
   }

   /// <summary>
   /// Turning AutoLoad on starts a reload that is not forced. Reload returns at once unless the
   /// tree is opened.
   /// </summary>
   public bool AutoLoad
   {
      get => _autoLoad;
      set
      {
         if (!Notifier.SetProperty(ref _autoLoad, value)) return;
         if (value) Reload(false).HandleFaulted();
         OnPropertyChanged(nameof(AutoLoad));
      }
   }

   public bool CanCopy => SelectedItems.Count > 0;
   
   /// <summary>
   /// True only when exactly one Page is selected and that page has children. Zero pages or two or
   /// more pages give false.
   /// </summary>
   public bool CanCopyAnnotations 
   {
      get
      {
         var pages = this.SelectedItems.OfType<Page>().ToReadOnly();
         return pages.Count switch
         {
            1 => pages[0] is { } p && p.ChildCount > 0,
            _ => false
         };
      }
   }

   public bool CanPasteAnnotations => CanPaste; //same logic as CanPaste

   /// <summary>
   /// True only when exactly one AudiovisualSegment is selected and it has child records.
   /// </summary>
   public bool CanCopyClips 
   {
      get
      {
         var aud = this.SelectedItems.OfType<AudiovisualSegment>().ToReadOnly();
         return aud.Count switch
         {
            1 => aud[0] is { } a && a.ChildCount > 0,
            _ => false
         };
      }
   }
   
   public bool CanPasteClips => CanPaste; //same logic as CanPaste

   /// <summary>
   /// Checks, in order, that the clipboard has records, that something is selected, that at least
   /// one ICaseRecord is on the clipboard, and that the first selected node's child parent accepts
   /// them when appended at index ChildCount.
   /// </summary>
   public bool CanPaste
   {
      get
      {
         if (!ViewModelContext.Clipboard.HasRecords) return false;
         if (SelectedItems.Count == 0) return false;

         var clipboardItems = ViewModelContext.Clipboard.GetRecords();
         var toPaste = clipboardItems.Value.OfType<ICaseRecord>().ToReadOnly();
         if (toPaste.Count == 0) return false; //nothing to paste
         var target = TreeItems.SelectedDescendants.FirstOrDefault();
         if (target?.GetParentForChildItems() is IParentRecord parent)
         {
            var atIndex = parent.ChildCount;
            return target.CanAcceptPaste(atIndex, toPaste);
         }
         
         return false;
      }
   }

   /// <summary>
   /// Only checks that the clipboard has records and that every selected item is a child record.
   /// The parent and index checks are done by PasteBeforeSelection and PasteAfterSelection when
   /// they run.
   /// </summary>
   public bool CanPasteBeforeSelection
   {
      get
      {
         if (!ViewModelContext.Clipboard.HasRecords) return false;
         var selected = SelectedItems;
         return selected.Count > 0 && selected.All(i => i is IChildRecord);
      }
   }

   public bool CanPasteAfterSelection
   {
      get
      {
         if (!ViewModelContext.Clipboard.HasRecords) return false;
         var selected = SelectedItems;
         return selected.Count > 0 && selected.All(i => i is IChildRecord);
      }
   }

   public virtual IMediaLabelSettings LabelSettings => ViewModelContext.Settings;

   /// <summary>
   /// Re-exposes the base list and context with their narrower types. The casts throw
   /// InvalidCastException if the base returns any other type.
   /// </summary>
   public new TreeRecordList TreeItems => (TreeRecordList)base.TreeItems;
   public new IMediaTreeContextBase<TRootData> ViewModelContext => (IMediaTreeContextBase<TRootData>)base.ViewModelContext;
   IMediaTreeContext IMediaTreeViewModel.ViewModelContext => ViewModelContext;
   
   public IMediaSummaryViewModel SummaryModel { get; }

   private bool _isOpened;
   private bool _canSort;
   private bool _autoLoad;
}
