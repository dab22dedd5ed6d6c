/*
 * Shows a media record chosen by a typed query while presenting. ExecuteOverride opens a key-hook
 * capture and then waits on a TaskCompletionSource. The capture callback, ShowRecord, completes
 * that task with a result, a cancellation or an exception. ShowRecord tries a direct repository
 * search first and, if that finds nothing, FindByAncestor, which reads the query as a parent
 * barcode plus one or two child indices. It records the scene change as one undo step and may
 * start playback according to ShouldPlaybackBegin.
 */
using System.Windows;

using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowRecordCommand))]
public class ShowRecordCommand : PresentationCommandBase, IShowRecordCommand
{
   private readonly IKeyHookService _keyHookService;

   public ShowRecordCommand(IKeyHookService keyHookService, ICommandContext commandContext) : base(commandContext)
   {
      DisplayName = "Show Media";
      Category = CommandCategory.Media;
      IsSynchronous = true;
      ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
      _keyHookService = keyHookService;
   }

   /// <summary>
   /// Blocks a new run while a capture is in progress, so two captures cannot overlap.
   /// </summary>
   protected override bool CanExecuteOverride(ICaseContext caseContext) => !_keyHookService.IsCapturing;

   protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
   {
      if (!TryGetPresentationViewModel(out var vm))
      {
         return CommandResult.Cancelled;
      }

      // Bridges the callback-based capture to this awaited method: the command only returns after
      // ShowRecord settles this task.
      var tcs = new TaskCompletionSource();
      var options = new KeyHookCaptureOptions
      {
         Caption = "Show Media",
         HideFeedbackInPresentation = vm is not IPresentationDisplayViewModel
      };

      // The hook does not await the callback's task, so HandleFaulted attaches logging under the
      // Commands aspect.
      _keyHookService.BeginCapture(q => ShowRecord(q, vm, tcs, caseContext, status).HandleFaulted(LogAspect.Commands), options);

      // A cancelled task makes this await throw, so Completed is returned only after ShowRecord
      // calls TrySetResult.
      await tcs.Task;

      return CommandResult.Completed;
   }

   private async Task ShowRecord(string query, IPresentationViewModel viewModel, TaskCompletionSource tcs, ICaseContext caseContext, IExecutionStatus status)
   {
      try
      {
         // A blank or whitespace query cancels the command before the repository is opened.
         if (string.IsNullOrWhiteSpace(query))
         {
            tcs.TrySetCanceled();
            return;
         }

         using (var repo = await caseContext.Repository.OpenRead())
         {
            // Asks for only the first matching record and takes it, or null.
            var result = (await repo.Find(query, options: new FindMediaOptions(RecordRange.First), status.CancellationToken)).FirstOrDefault();
            // The ancestor search runs only when the direct search returned nothing.
            result ??= await FindByAncestor(query, repo, status);

            if (result is not null)
            {
               var media = result;

               // Read before the scene changes; the playback decision below uses this earlier
               // value.
               bool isPresenting = CommandContext.NavigationService.Presentation.IsPresenting;
               bool allowMid = CommandContext.AppSettings.Designations.AllowOnTheFlyLinksWithShowMedia;
               bool currentIsDesignation = viewModel.ActiveCanvas is ScriptCanvas { CurrentScene: DesignationAnimation };

               // Blank-first only for non-Obsidian, non-allowMid D→D.
               var chainChanges = new List<CanvasChange>();
               if (currentIsDesignation && !allowMid && !Globals.HasFeature_Obsidian)
               {
                  // Added first so that undoing the chained change restores the blank and the new
                  // scene together.
                  chainChanges.Add(await viewModel.Content.Blank());
               }

               var (change, obsidianComposition) = await PresentationCommandHelper.ShowMediaScene(media, viewModel, viewModel is IViewerViewModel);
               chainChanges.Add(change);

               // Both changes become a single undo entry, tagged with the shown record's barcode.
               viewModel.AddUndoAction(new CanvasChanges(chainChanges.AsReadOnlyArray(), false), new UserAction(UserActionType.MediaShown, media.Barcode));

               var attachment = Record.GetAttachmentOrSelf(media, true) as IMediaRecord;
               // False when the attachment lookup yields null or its L1 media is not audiovisual.
               bool didPublishAv = attachment?.FindL1Media() is IAudiovisualRecord;

               if (isPresenting && ShouldPlaybackBegin(didPublishAv, viewModel.Content))
               {
                  if (Globals.HasFeature_Obsidian)
                  {
                     // A composition returned by ShowMediaScene is played with saved audio;
                     // without one, a plain PlayMessage is posted to the content host.
                     if (obsidianComposition is not null)
                     {
                        Graphics.Composition.Composition captured = obsidianComposition;
                        await OblaRo.Commands.Playback.ObsidianPlayback.PlayShownMediaWithSavedAudio(viewModel.ContentHost, captured, caseContext.Repository);
                     }
                     else
                     {
                        viewModel.ContentHost.Post(new Graphics.Composition.PlayMessage());
                     }
                  }
                  else
                  {
                     await viewModel.Content.PlayAll();
                  }
               }
               CommandContext.Messenger.Notify($"Retrieved \"{result.Barcode}\"");
            }
            else
            {
               CommandContext.Messenger.Notify($"Not found: \"{query}\"");
            }

            // Reached whether or not a record was found, so "Not found" still ends the command as
            // Completed.
            tcs.TrySetResult();
         }
      }
      catch (OperationCanceledException)
      {
         tcs.TrySetCanceled();
      }
      catch (Exception ex)
      {
         // Faulting the task makes the await in ExecuteOverride rethrow this exception.
         tcs.TrySetException(ex);
      }
   }

   private static async Task<IMediaRecord?> FindByAncestor(string query, IRepositoryReadContext repo, IExecutionStatus status)
   {
      // Only two parts (parent, child index) or three (parent, child index, grandchild index) go
      // on to the lookup.
      string[] barcodes = BarcodeHelper.SplitBarcode(query, 4, 1);

      if (!barcodes.Length.IsBetween(2, 3))
      {
         return null;
      }

      string parentBarcode = barcodes[0];

      // Every part after the first must be an integer; int.Parse throws otherwise, and the
      // exception reaches ShowRecord's catch. For example, parts ["P", "3"] give parent "P" and
      // child index 3.
      int[] childIndices = [.. barcodes.Skip(1).Select(int.Parse)];

      var rs = await repo.Find(parentBarcode, token: status.CancellationToken);
      // Parents are tried in barcode order, so the first parent with a matching child wins.
      IReadOnlyArray<IMediaRecord> parentCandidates = rs.OrderBy(p => p.Barcode, BarcodeComparer.Default).ToReadOnly();

      foreach (IMediaRecord parent in parentCandidates)
      {
         if (!parent.HasChildren)
         {
            continue;
         }

         var cs = repo.GetChildSource((IParentRecord)parent);

         var parentKeyFilter = new ParentKeyFilter(cs, parent.PrimaryKey);
         var childIndexFilter = new BarcodeIdFilter(childIndices[0]);
         // Only children of this parent whose barcode id equals the first index pass both filters.
         var combinedFilter = new RecordFilterList(RecordFilterCombineMethod.And) { parentKeyFilter, childIndexFilter };

         var cs2 = await repo.Select(cs, new RecordRange(combinedFilter));

         IReadOnlyArray<IMediaRecord> childCandidates = cs2.OfType<IMediaRecord>().OrderBy(c => c.Barcode, BarcodeComparer.Default).ToReadOnly();

         // With two parts the first child in barcode order is the answer; with three, the search
         // goes one level deeper.
         if (barcodes.Length == 2 && childCandidates.Count > 0)
         {
            return childCandidates[0];
         }

         foreach (var child in childCandidates)
         {
            if (!child.HasChildren)
            {
               continue;
            }

            // Reuses the variables to search this child's own children for the second index.
            cs = repo.GetChildSource((IParentRecord)child);
            parentKeyFilter = new ParentKeyFilter(cs, child.PrimaryKey);
            childIndexFilter = new BarcodeIdFilter(childIndices[1]);
            combinedFilter = new RecordFilterList(RecordFilterCombineMethod.And) { parentKeyFilter, childIndexFilter };
            cs2 = await repo.Select(cs, new RecordRange(combinedFilter));

            var grandChildren = cs2.OfType<IMediaRecord>().OrderBy(c => c.Barcode, BarcodeComparer.Default).ToReadOnly();

            if (barcodes.Length == 3 && grandChildren.Count > 0)
            {
               return grandChildren[0];
            }
         }
      }

      return null;
   }

   /// <summary>
   /// Returns true in two cases: the audiovisual setting is on and audiovisual media was published,
   /// or the designation setting is on and the active canvas is a ScriptCanvas showing a
   /// DesignationAnimation. A null content list counts as not showing that scene.
   /// </summary>
   protected bool ShouldPlaybackBegin(bool didPublishAv, ICanvasList? presentationContent)
   {
      bool designationMedia = CommandContext.AppSettings.Designations.BeginPlaybackWhenPresenting;
      if (CommandContext.AppSettings.Audiovisuals.BeginPlaybackWhenPresenting && didPublishAv)
      {
         return true;
      }

      bool isShowingScene = presentationContent?.ActiveCanvas is ScriptCanvas { CurrentScene: DesignationAnimation };

      if (designationMedia && isShowingScene)
      {
         return true;
      }

      return false;
   }
}
