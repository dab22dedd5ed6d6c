/*
 * Lets the user point media records at new files, either through a batch remap dialog or, for a
 * single level-2 record, a file-open dialog followed by confirmation prompts. ExecuteOverride
 * picks the path and collects the changed level-2 records. It then copies each distinct level-1
 * parent's location from its first child when they differ, and writes parents and records in one
 * read-write repository session. After that it rewrites filenames inside transcript DTOs for
 * deposition segments and asks the media context to retry missing media. The single-record path
 * either copies files into the case folder or relinks records to files already inside it,
 * optionally pulling in sibling records under the same parent. Declining most dialogs throws
 * OperationCanceledException.
 */
using System.Diagnostics;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/// <summary>
/// The fields this class declares hold only injected services, so a run stores nothing in them.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton,
  typeof(IRemapMediaFilesCommand))]
public class RemapMediaFilesCommand : RecordCommandBase, IRemapMediaFilesCommand
{

  //
  // ** CONSTRUCTOR

  public RemapMediaFilesCommand(
    Func<ICaseContext, IRemapMediaFilesViewModel> remapFactory,
    ITranscriptToolkit transcriptToolkit,
    IMediaContext mediaContext,
    ICommandContext commandContext) : base(commandContext)
  {
    DisplayName = "Remap Media Files";
    Category = CommandCategory.Media;
    IsLongRunning = true;
    _remapFactory = remapFactory;
    TranscriptToolkit = transcriptToolkit;
    MediaContext = mediaContext;
  }

  // **

  //
  // ** METHODS

  protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param,
    ICaseContext caseContext, IExecutionStatus status)
  {
    // An empty selection returns Cancelled before any dialog or repository write.
    var records = GetRecords<IMediaRecord>(param);
    if (records.Count == 0)
    {
      return CommandResult.Cancelled;
    }

    IReadOnlyArray<IL2MediaWithFile> updated;

    // Only a lone record that is an IL2MediaWithFile uses the file-dialog path; several records,
    // or one of another kind, go through the batch dialog.
    if (records.Count == 1 && records[0] is IL2MediaWithFile l2)
    {
      updated = await Remap(l2, caseContext, status);
    }
    else
    {
      updated = await Remap(records, caseContext, status);
    }

    var updatedParents = new List<IL1MediaWithFile>();
    // Parents are deduplicated with the equivalence comparer, so a parent shared by several
    // updated children is checked once. Parents that are not IL1MediaWithFile are dropped.
    var parents = ReadOnlyArray.ToReadOnly(updated
      .Select(_ => _.Parent as IL1MediaWithFile)
      .WhereNotNull()
      .Distinct(EquivalenceComparer<IL1MediaWithFile>.Default));

    foreach (var parent in parents)
    {
      // A parent mirrors the location of its first child. For example, if child 0 now has
      // RelativePath "Media" and Filename "a.mp4" while the parent still holds the old values, the
      // parent takes both and is queued for saving. Unchanged parents are not written.
      var child = await caseContext.Repository.Read(
        r => parent.GetChildAt(0, r)) as IL2MediaWithFile;

      if (child != null)
      {
        if (parent.RelativePath != child.RelativePath ||
          parent.Filename != child.Filename)
        {
          updatedParents.Add(parent);
          parent.RelativePath = child.RelativePath;
          parent.Filename = child.Filename;
        }
      }
    }

    // CommitChanges is reached only after both Update calls succeed, so parents and children are
    // committed together.
    using (var repo = await caseContext.Repository.OpenReadWrite())
    {
      await repo.Update(updatedParents.AsReadOnlyArray());
      await repo.Update(updated);
      await repo.CommitChanges();
    }

    // Runs after the commit; its failures are logged per deposition and do not undo the saved
    // records.
    UpdateTranscriptFiles(updated, TranscriptToolkit);

    // Success! Give any missing media another
    // go using the new path.
    await MediaContext.RetryMissingMedia();

    return CommandResult.Completed;
  }


  /// <summary>
  /// Groups updated deposition segments by their parent deposition and loads each transcript DTO
  /// without copying it to records. Segment filenames are patched in the DTO, and the DTO is saved
  /// only when at least one filename changed. An exception for one deposition is logged, and the
  /// loop moves on to the next.
  /// </summary>
  internal static void UpdateTranscriptFiles(
    IReadOnlyArray<IL2MediaWithFile> updated, ITranscriptToolkit transcriptToolkit)
  {
    foreach (var grouping in updated
      .OfType<DepositionSegment>() // only these can somehow be attached to transcripts
      .Where(s => s.Parent != null)
      .GroupBy(s => s.Parent!))
    {
      var depo = grouping.Key;

      try
      {
        if (transcriptToolkit.TryLoadTranscriptDto(
          depo, out var td, doNotCopyToRecords: true))
        {
          // Don't think it's possible to have a DTO file representing segments for
          // multiple depositions, but check anyway: if a transcript is present and
          // there are segment, then there must be one deposition.
          if (td.Depositions is not [{ } depoDto])
          {
            continue;
          }

          // Skipping here avoids rewriting a transcript whose filenames already match.
          if (!TryUpdateSegmentFilenames(depoDto, grouping))
          {
            continue;
          }

          transcriptToolkit.SaveTranscriptDto(td, depo.Transcript);
        }
      }
      catch (Exception ex)
      {
        Log.Handle(ex, feature: LogAspect.Files);
      }
    }
  }

  /// <summary>
  /// Returns false when the DTO has no segment list, and otherwise returns true only if some
  /// filename was changed. Segments with no matching DTO entry are ignored.
  /// </summary>
  internal static bool TryUpdateSegmentFilenames (
    DepositionDto depoDto, IEnumerable<DepositionSegment> segments)
  {
    if (depoDto.Segments == null)
    {
      return false;
    }

    bool updated = false;

    foreach (var segment in segments)
    {
      int id;
      // A segment with a Limit is matched by the limit's barcode id, not its own. For example,
      // BarcodeId 12 with Limit.SegmentBarcodeId 7 updates DTO segment 7.
      if (segment.Limit != null) // is a limit being used with a different media file?
      {
        Debug.Assert(segment.Limit.SegmentBarcodeId != -1);
        id = segment.Limit.SegmentBarcodeId;
      }
      else
      {
        id = segment.BarcodeId;
      }

      // Null DTO entries are skipped, and if several entries share an id, only the first is
      // updated.
      var match = depoDto.Segments.FirstOrDefault(s => s is not null && s.Id == id);

      if (match != null)
      {
        if (match.Filename != segment.Filename)
        {
          match.Filename = segment.Filename;
          updated = true;
        }
      }
    }

    return updated;
  }

  /// <summary>
  /// Shows the remap dialog for all selected records; any answer other than Yes cancels. Files
  /// marked ReadyToCopy are copied first. Afterwards, every remapped file whose path lies inside
  /// its record's case folder updates that record, and only those records are returned.
  /// </summary>
  private async Task<IReadOnlyArray<IL2MediaWithFile>> Remap(IReadOnlyArray<IMediaRecord> l2s,
    ICaseContext caseContext, IExecutionStatus status)
  {
    var vm = _remapFactory(caseContext);
    await vm.SetMediaRecords(l2s);
    var result = await vm.ShowDialog();
    if (result != DialogResult.Yes)
    {
      throw new OperationCanceledException();
    }

    var remappedFileRecords = new List<IL2MediaWithFile>();

    var files = vm.RemappedFiles;
    var readyToCopyFiles = ReadOnlyArray.ToReadOnly(files
      .Where(_ => _.Status == RemappedFileStatus.ReadyToCopy));

    // copy user selected files into local case media directory
    if (readyToCopyFiles.Any())
    {
      // The index counts every ready file, but progress is reported only after an actual copy.
      // With four ready files, copying the third reports 2 of 4.
      var copiedIndex = -1;
      foreach (var file in readyToCopyFiles)
      {
        copiedIndex++;
        var sourceLocation = file.CopyFromPath;
        var destinationLocation = CommandContext.FileManager.PreparePath(file.Path);

        // An existing destination is never overwritten; the record is still relinked to it below.
        if (File.Exists(destinationLocation) == false)
        {
          status.Message = "Copying '" + Path.GetFileName(destinationLocation) + "'";
          File.Copy(sourceLocation, destinationLocation);
          status.SetPercentComplete(copiedIndex, readyToCopyFiles.Count);
        }
      }
    }

    foreach (var file in files)
    {
      // save new path to media record in case database
      var record = file.Record;
      string caseFolder = caseContext.CasePaths
        .GetAbsoluteFolderPath(record.GetCaseFolder());
      // A path outside the case folder fails here, so that record is neither changed nor returned.
      // A relative path "Media\a.mp4" becomes RelativePath "Media" and Filename "a.mp4".
      if (CommandContext.FileManager.TryGetRelativePath(
        caseFolder, file.Path, out var relativePath))
      {
        record.RelativePath = Path.GetDirectoryName(relativePath);
        record.Filename = Path.GetFileName(relativePath);
        remappedFileRecords.Add(record);
      }
    }

    return remappedFileRecords.AsReadOnlyArray();
  }

  /// <summary>
  /// Opens a file dialog in the record's case folder and uses only the first selected path. That
  /// path may be swapped by ConfirmMediaFilename. A file outside the case folder is then copied in,
  /// and one inside it is relinked in place.
  /// </summary>
  private async Task<IReadOnlyArray<IL2MediaWithFile>> Remap(
    IL2MediaWithFile l2, ICaseContext caseContext, IExecutionStatus status)
  {
    IL2MediaWithFile record = l2;

    string? filename = record.Filename;
    string caseFolder = caseContext.CasePaths
      .GetAbsoluteFolderPath(record.GetCaseFolder());
    IFileFilter fileFilter = CommandContext.FileManager.GetFileFilter(record);
    string prompt = $"Open '{filename}'";
    FileDialogResult fds = await CommandContext.NavigationService
      .ShowOpenFileDialog(fileFilter, caseFolder, prompt);

    if (fds.Result == false)
    {
      throw new OperationCanceledException();
    }

    string mediaPath = fds.Paths[0];

    List<IL2MediaWithFile> recordsToUpdate = [];

    mediaPath = await ConfirmMediaFilename(record, mediaPath, caseContext);

    if (!CommandContext.FileManager.IsRelativePath(caseFolder, mediaPath))
    {
      var records = await CopyFilesToCaseFolder(record, mediaPath, caseContext, status);
      recordsToUpdate.AddRange(records);
    }
    else
    {
      var records = await SetRecordPathsToExistingFilesInCaseFolder(
        record, mediaPath, caseContext);
      recordsToUpdate.AddRange(records);
    }

    return recordsToUpdate.AsReadOnlyArray();
  }

  /// <summary>
  /// Returns the chosen path unchanged when its name matches the record's filename ignoring case,
  /// or when it already lies inside the case folder. Otherwise it may offer a same-named file in
  /// the case folder root, or a file beside the chosen one that carries the record's original
  /// filename.
  /// </summary>
  private async Task<string> ConfirmMediaFilename(IL2MediaWithFile record,
    string selectedMediaPath, ICaseContext caseContext)
  {
    var parent = record.Parent;
    if (parent != null)
    {
      // Children are loaded before any comparison so that sibling checks later in the command see
      // them.
      await parent.LoadChildren(caseContext.Repository, default);
    }

    var selectedFilename = Path.GetFileName(selectedMediaPath);
    if (selectedFilename.Equals(record.Filename, StringComparison.OrdinalIgnoreCase))
    {
      return selectedMediaPath;
    }

    var caseFolder = caseContext.CasePaths.GetAbsoluteFolderPath(
      record.GetCaseFolder());

    if (CommandContext.FileManager.TryGetRelativePath(
      caseFolder, selectedMediaPath, out _))
    {
      return selectedMediaPath;
    }

    var destinationFolder = caseContext.CasePaths.GetAbsoluteFolderPath(
      record.GetCaseFolder());
    var filename = Path.GetFileName(selectedMediaPath);
    var destinationPath = Path.Combine(destinationFolder, filename);
    // For example, choosing D:\Export\b.mp4 while the case folder root already holds b.mp4 asks
    // which of the two to use; Yes returns the case-folder copy.
    if (CommandContext.FileManager.IsFile(destinationPath))
    {
      var t = "A media file with the chosen filename already " +
        $"exists in the case folder:{Str.Nl2}{filename}{Str.Nl2}" +
        $"Do you want to use the one already in the case folder " +
        $"instead of the one you chose?";

      var vm = CommandContext.NavigationService.CreateMessageDialog(null);
      vm.Icon = MessageBoxIcon.Question;
      vm.ButtonOrder = MessageBoxButtonOrder.NoYes;
      vm.Configure(t, "Confirm Selection", "Use File in Case Folder", "Use Chosen File", null);

      if (await vm.ShowDialog() == DialogResult.Yes)
      {
        return destinationPath;
      }

      return selectedMediaPath;
    }

    var sourceFolder = Path.GetDirectoryName(selectedMediaPath);
    // Looks beside the chosen file for one named like the record's current filename.
    string originalPath = Path.Combine(sourceFolder!, record.Filename);
    if (!File.Exists(originalPath))
    {
      return selectedMediaPath;
    }

    var t2 = $"There is another media file in the same location whose filename " +
      $"matches the one that's missing.{Str.Nl2}" +
      $"File you chose: {selectedFilename}{Str.Nl}" +
      $"Matching file found: {record.Filename}{Str.Nl2}" +
      $"Do you want to use the file with the matching filename instead of the one you chose?";

    var vm2 = CommandContext.NavigationService.CreateMessageDialog(null);
    vm2.Icon = MessageBoxIcon.Question;
    vm2.ButtonOrder = MessageBoxButtonOrder.NoYes;
    vm2.Configure(t2, "Confirm Selection", "Use Matching File", "Use Chosen File", "Cancel");

    // Cancel aborts the command, Yes takes the matching file, and any other answer keeps the
    // user's choice.
    var r = await vm2.ShowDialog();
    if (r == DialogResult.Cancel)
    {
      throw new OperationCanceledException();
    }
    if (r == DialogResult.Yes)
    {
      return originalPath;
    }
    return selectedMediaPath;
  }

  /// <summary>
  /// Finds other level-2 children of the same parent, compared by AutoId, whose current file is
  /// absent but whose filename exists in sourceFolder. Returns an empty list when there is no
  /// parent.
  /// </summary>
  private async Task<IReadOnlyList<IL2MediaWithFile>> FindExistingSiblings(IL2MediaWithFile record,
    string sourceFolder, ICaseContext caseContext)
  {
    List<IL2MediaWithFile> foundSiblings = [];

    // A record with no parent has no siblings. Both callers reach this only when the filename is
    // unchanged.
    var parent = record.Parent;
    if (parent == null)
    {
      return foundSiblings;
    }
    await parent.LoadChildren(caseContext.Repository, default);

    var siblings = parent.Children
      .OfType<IL2MediaWithFile>();
    foreach (var sibling in siblings)
    {
      if (sibling.AutoId != record.AutoId)
      {
        var currentPath = sibling.GetAbsoluteFilePath();
        if (!CommandContext.FileManager.IsFile(currentPath))
        {
          var siblingFilename = sibling.Filename;
          var newLocation = Path.Combine(sourceFolder, siblingFilename);
          if (File.Exists(newLocation))
          {
            foundSiblings.Add(sibling);
          }
        }
      }
    }

    return foundSiblings;
  }

  /// <summary>
  /// Relinks to a file already inside the case folder by storing the relative path of its
  /// directory. When the name equals the record's filename, siblings found beside it are relinked
  /// to the same folder without a prompt. Otherwise only the record changes, and it takes the new
  /// name.
  /// </summary>
  private async Task<IReadOnlyList<IL2MediaWithFile>> SetRecordPathsToExistingFilesInCaseFolder(
    IL2MediaWithFile record, string existingPath, ICaseContext caseContext)
  {
    var mediaPath = existingPath;

    string sourceFolder = Path.GetDirectoryName(mediaPath)!;
    string? caseFolder = caseContext.CasePaths.GetAbsoluteFolderPath(
      record.GetCaseFolder());
    // The caller takes this branch only when the chosen file is inside the case folder, so failure
    // here is treated as unexpected.
    if (!CommandContext.FileManager.TryGetRelativePath(caseFolder, sourceFolder,
      out var relativePath))
    {
      Guard.ThrowUnexpected(nameof(SetRecordPathsToExistingFilesInCaseFolder));
    }

    IReadOnlyList<IL2MediaWithFile> siblings = [];

    string filename = Path.GetFileName(mediaPath);

    // This comparison is ordinal and case-sensitive.
    if (filename == record.Filename) // if using the original, also check for other siblings used in the same screen
    {
      siblings = await FindExistingSiblings(record, sourceFolder, caseContext);
    }
    else
    {
      record.Filename = filename;
    }

    List<IL2MediaWithFile> records = [record, .. siblings];

#pragma warning disable CS0612, CS0618
    foreach (var r in records)
    {
      r.RelativePath = relativePath;
    }
#pragma warning restore CS0612, CS0618

    return records;
  }

  private ITranscriptToolkit TranscriptToolkit { get; }

  private IMediaContext MediaContext { get; }

  /// <summary>
  /// Copies the chosen file, and optionally its siblings, into the case folder root after the user
  /// confirms. Three lists stay aligned by index: the record and its source and destination come
  /// first, then siblings ordered by Filename. Only destinations that do not yet exist are copied.
  /// </summary>
  private async Task<IReadOnlyList<IL2MediaWithFile>> CopyFilesToCaseFolder(
    IL2MediaWithFile record, string sourcePath, ICaseContext caseContext, IExecutionStatus status)
  {
    var mediaPath = sourcePath;

    string destFolder = caseContext.CasePaths.GetAbsoluteFolderPath(
      record.GetCaseFolder());

    string sourceFolder = Path.GetDirectoryName(mediaPath)!;
    IReadOnlyList<IL2MediaWithFile> foundSiblings = [];

    string filename = Path.GetFileName(mediaPath);
    string fullPath = Path.Combine(destFolder, filename);
    // When the name is taken, a different path is returned, so the new filename no longer equals
    // record.Filename and siblings are not offered.
    fullPath = CommandContext.FileManager.GetFirstAvailableFilePath(
      fullPath, null);
    filename = Path.GetFileName(fullPath);

    // if using the original, also check for other siblings used in the same screen
    if (filename == record.Filename)
    {
      var siblings = await FindExistingSiblings(
        record, sourceFolder, caseContext);

      if (siblings.Count > 0)
      {
        var t2 = $"Other associated media files were found in this location:{Str.Nl2}" +
          $"{siblings.Select(r => r.Filename).Join(Str.Nl, 3)}{Str.Nl2}" +
          $"Do you want to include files these as well?";

        var vm2 = CommandContext.NavigationService.CreateMessageDialog(null);
        vm2.Icon = MessageBoxIcon.Question;
        vm2.ButtonOrder = MessageBoxButtonOrder.NoYes;
        vm2.Configure(t2, "Copy Media Files", "Yes, Include All", "Do Not Include", null);

        if (await vm2.ShowDialog() == DialogResult.Yes)
        {
          foundSiblings = siblings;
        }
      }
    }

    var records = foundSiblings
      .OrderBy(c => c.Filename)
      .Prepend(record)
      .ToList();
    var sourcePaths = foundSiblings
      .OrderBy(c => c.Filename)
      .Select(c => c.GetAbsoluteFilePath())
      .Select(c => Path.Combine(sourceFolder, Path.GetFileName(c)))
      .Prepend(Path.Combine(sourceFolder, Path.GetFileName(mediaPath)))
      .ToList();
    var destPaths = foundSiblings
      .OrderBy(c => c.Filename)
      .Select(c => c.GetAbsoluteFilePath())
      .Select(c => Path.Combine(destFolder, Path.GetFileName(c)))
      .Prepend(Path.Combine(destFolder, Path.GetFileName(filename)))
      .ToList();

    var destNames = destPaths.SelectToArray(p => Path.GetFileName(p));

    string prompt = $"The following media files will be copied" +
      $" into the case folder:{Str.Nl2}{destNames.Join(Str.Nl, 5)}{Str.Nl2}" +
      $"Do you want to continue with copying the media files?";

    var msgVM = CommandContext.NavigationService.CreateMessageDialog(null);
    msgVM.Icon = MessageBoxIcon.Warning;
    msgVM.ButtonOrder = MessageBoxButtonOrder.NoYes;
    msgVM.Configure(prompt, "Copy Media Files", "Continue", "Cancel", null);
    if (await msgVM.ShowDialog() != DialogResult.Yes)
    {
      throw new OperationCanceledException();
    }

    // The record takes the possibly renamed filename even if its copy is skipped below.
    record.Filename = filename;
    int index = -1;
    foreach (var sourceFile in sourcePaths)
    {
      index++;
      var destinationFile = destPaths[index];
      destinationFile = CommandContext.FileManager
        .PreparePath(destinationFile);

      if (!File.Exists(destinationFile))
      {
        // An empty RelativePath places the file directly in the case folder; records whose
        // destination already existed keep their old RelativePath.
        records[index].RelativePath = "";
        status.Message = "Copying '" + Path.GetFileName(destinationFile) + "'";
        File.Copy(sourceFile, destinationFile);
        status.SetPercentComplete(index, sourcePaths.Count);
      }
    }

    return records;
  }

  #region Fields

  /// <summary>
  /// Builds the batch remap view model for the given case on each batch run.
  /// </summary>
  private readonly Func<ICaseContext, IRemapMediaFilesViewModel> _remapFactory;

  #endregion

}
