/*
 * Backs the context menu of the media tree. It builds one preconfigured command parameter object
 * per menu action and hands them all to the base class in the constructor. It keeps boolean flags
 * and prepared record lists that describe the current selection. Action methods first take a hold
 * on the open case with TryHold and return silently if none is available. They release the hold
 * through using when done, and act on SelectedRecords, PreparedDesignations, PreparedScenes or
 * records fetched by GetSelectedRecords. LoadNotebooks fills the notebook submenu in two stages:
 * it awaits the top level, then loads the rest in a background task that owns the case hold.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using static OblaRo.Media.MediaTypeExtensions;

namespace OblaRo.ViewModels.MediaTrees;
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaTreeContextualMenuViewModel))]
public partial class MediaTreeContextualMenuViewModel : ContextualMenuViewModel, IMediaTreeContextualMenuViewModel
{
  private OblaRo.Collections.IReadOnlyArray<NotebookMenuItemViewModel> _notebooks;
  private readonly Func<ICaseContext, IAddMediaRecordViewModel> _addMediaModelFactory;

  private readonly Lazy<IPluginRegistry> _pluginRegistry;
  private readonly IZoomClipboard _zoomClipboard;

  /// <summary>
  /// Plugin report and export entries start as empty arrays rather than null, so reading them
  /// before any plugin entries are assigned yields no menu items.
  /// </summary>
  private System.Collections.Generic.IReadOnlyList<OblaRo.Commands.PluginReportMenuItem> _reportExtensions = System.Array.Empty<OblaRo.Commands.PluginReportMenuItem>();
  private System.Collections.Generic.IReadOnlyList<OblaRo.Commands.PluginReportMenuItem> _exportExtensions = System.Array.Empty<OblaRo.Commands.PluginReportMenuItem>();

  private string _editCaption = string.Empty;

  protected List<string> ChangedProperties { get; } = [];
  protected List<int> PreparedHighlighterIds { get; } = [];
  /// <summary>
  /// SetScrollingTextVisible acts on the designations in this list, not on SelectedRecords.
  /// </summary>
  protected List<Designation> PreparedDesignations { get; } = [];
  /// <summary>
  /// MergeSelectedPageToPage reads this list and uses only the scenes attached to a Designation.
  /// </summary>
  protected List<ISceneRecord> PreparedScenes { get; } = [];

  public Options<Highlighter> Highlighters { get; } = new();
  public Options<Tag> NotebookTags { get; } = new();
  public List<IRecord> SelectedRecords { get; } = [];

  public PublishCommandParameter PublishCommandParameter { get; } = new PublishCommandParameter
  {
    MaxCount = 1
  };
  public RecordCommandParameter RecordCommandParameter { get; } = new RecordCommandParameter();
  public RenumberIdsCommandParameter RenumberIdsFromCommandParameter { get; } = new RenumberIdsCommandParameter
  {
    StartingId = default(int?)
  };
  /// <summary>
  /// The three edit parameters differ only in Field, so the same edit command changes IDs, names or
  /// Bates numbers depending on which one is passed.
  /// </summary>
  public EditRecordsCommandParameter EditMultipleIdsCommandParameter { get; } = new EditRecordsCommandParameter
  {
    Field = EditRecordCommandField.ID
  };
  public EditRecordsCommandParameter EditMultipleNamesCommandParameter { get; } = new EditRecordsCommandParameter
  {
    Field = EditRecordCommandField.Name
  };
  public EditRecordsCommandParameter EditMultipleBatesNumbersCommandParameter { get; } = new EditRecordsCommandParameter
  {
    Field = EditRecordCommandField.BatesNumber
  };
  public AddNewRecordCommandParameter AddNewRecordCommandParameter { get; } = new AddNewRecordCommandParameter();
  public CreateReportCommandParameter CreateDesignationReportCommandParameter { get; } = new CreateReportCommandParameter
  {
    Settings = new DesignationReportSettings()
  };
  public CreateDocumentCommandParameter CreateDocumentCommandParameter { get; } = new CreateDocumentCommandParameter();
  public CreateReportCommandParameter CreateTranscriptReportCommandParameter { get; } = new CreateReportCommandParameter
  {
    Settings = new TranscriptReportSettings()
  };
  public CreateReportCommandParameter CreateObjectionReportCommandParameter { get; } = new CreateReportCommandParameter
  {
    Settings = new ObjectionReportSettings()
  };
  /// <summary>
  /// Deletes the records but leaves their files; the next parameter also deletes files and sets
  /// IsFileDeletionRequired.
  /// </summary>
  public DeleteRecordsCommandParameter DeleteRecordsCommandParameter { get; } = new DeleteRecordsCommandParameter
  {
    DeleteFiles = false
  };
  public DeleteRecordsCommandParameter DeleteRecordsAndFilesCommandParameter { get; } = new DeleteRecordsCommandParameter
  {
    DeleteFiles = true,
    IsFileDeletionRequired = true
  };
  /// <summary>
  /// Each import and export parameter is fixed to one format, giving one menu entry per format.
  /// </summary>
  public ImportCommandParameter ImportClipsAsTextCommandParameter { get; } = new ImportCommandParameter
  {
    Format = ImportFormat.ClipsAsText
  };
  public ImportCommandParameter ImportDesignationScriptsCommandParameter { get; } = new ImportCommandParameter
  {
    Format = ImportFormat.DesignationScripts
  };
  public ImportCommandParameter ImportMediaScriptsCommandParameter { get; } = new ImportCommandParameter
  {
    Format = ImportFormat.MediaScripts
  };
  public ImportCommandParameter ImportTimelineScriptsCommandParameter { get; } = new ImportCommandParameter
  {
    Format = ImportFormat.TimelineScripts
  };
  public ImportCommandParameter ImportNotebooksCommandParameter { get; } = new ImportCommandParameter
  {
    Format = ImportFormat.Notebooks
  };
  public ImportCommandParameter ImportMediaBatesNumbersCommandParameter { get; } = new ImportCommandParameter
  {
    Format = ImportFormat.MediaBatesNumbers
  };
  public ImportCommandParameter ImportMediaNamesCommandParameter { get; } = new ImportCommandParameter
  {
    Format = ImportFormat.MediaNames
  };
  public ExportCommandParameter ExportDesignationScriptsCommandParameter { get; } = new ExportCommandParameter
  {
    Format = ExportFormat.DesignationScripts
  };
  public ExportCommandParameter ExportTimelineScriptsCommandParameter { get; } = new ExportCommandParameter
  {
    Format = ExportFormat.TimelineScripts
  };
  public ExportCommandParameter ExportMediaScriptsCommandParameter { get; } = new ExportCommandParameter
  {
    Format = ExportFormat.MediaScripts
  };
  public ExportCommandParameter ExportNotebooksCommandParameter { get; } = new ExportCommandParameter
  {
    Format = ExportFormat.Notebooks
  };
  public ExportCommandParameter ExportExhibitListCommandParameter { get; } = new ExportCommandParameter
  {
    Format = ExportFormat.ExhibitList
  };
  public ExportCommandParameter ExportTranscriptAsTextCommandParameter { get; } = new ExportCommandParameter
  {
    Format = ExportFormat.TranscriptsAsText
  };
  public ExportCommandParameter ExportTranscriptAsSanctionCommandParameter { get; } = new ExportCommandParameter
  {
    Format = ExportFormat.TranscriptsAsSanction
  };
  public RecordCommandParameter VideoExportCommandParameter { get; } = new RecordCommandParameter();
  public RecordCommandParameter ImageExportCommandParameter { get; } = new RecordCommandParameter();
  public RecordCommandParameter MediaExportCommandParameter { get; } = new RecordCommandParameter();
  public ShowDesignationWizardCommandParameter ShowDesignationWizardCommandParameter { get; } = new ShowDesignationWizardCommandParameter
  {
    InputMode = DesignationWizardInput.RecordParameter
  };
  /// <summary>
  /// Rotation uses signed clockwise degrees: -90 turns a quarter counter-clockwise and 90 a quarter
  /// clockwise. The reset parameter passes 0, and RotateCommandParameter passes null, leaving the
  /// amount unset.
  /// </summary>
  public RotatePagesCommandParameter RotateCounterClockwiseCommandParameter { get; } = new RotatePagesCommandParameter
  {
    DegreesClockwise = -90
  };
  public RotatePagesCommandParameter RotateClockwiseCommandParameter { get; } = new RotatePagesCommandParameter
  {
    DegreesClockwise = 90
  };
  public RotatePagesCommandParameter RotateCommandParameter { get; } = new RotatePagesCommandParameter
  {
    DegreesClockwise = null
  };
  public RotatePagesCommandParameter RotateResetCommandParameter { get; } = new RotatePagesCommandParameter
  {
    DegreesClockwise = 0
  };

  private bool _canSetTargetNotebook;
  private bool _canAddVarious;
  private bool _canInsertVarious;
  private bool _canInsertDesignations;
  private bool _canAddPages;
  private bool _canAddSegments;
  private bool _canAddClips;
  private bool _canAddToNotebook;
  private bool _canCleanupDocuments;
  private bool _canRenumberIds;
  private bool _canOptimizePdf;
  private bool _canOptimizeVideo;
  private bool _canOptimizeAudio;
  private bool _canDeleteFromDisk;
  private bool _isAutoAdvance = false;
  private double _autoAdvanceWaitTime;
  private bool _isAddVariousEnabled;
  private bool _canAddBatesNumbers;
  private bool _canEditSingle;
  private bool _canEditClip;
  private bool _canEditDesignation;
  private bool _canEditMultipleIds;
  private bool _canEditMultipleNames;
  private bool _canEditMultipleBatesNumbers;
  private bool _canInsertClips;
  private bool _canAddNotebook;
  private bool _canAddDesignationScript;
  private bool _canAddMediaScript;
  private bool _canAddNotebookOnly;
  private bool _canAddDesignationScriptOnly;
  private bool _canAddTimelineScriptOnly;
  private bool _canAddTimelineScript;
  private bool _canAddMediaScriptOnly;
  private bool _isNotebookRoot;
  private bool _isNotebook;
  private bool _isNonTargetNotebook;
  private bool _isNotebookMedia;
  private bool _isNotebookContainer;
  private bool _isNativeFile;
  private MediaType _selectedMediaType;
  private bool _canStampDocuments;
  private bool _canCreateDocumentFrom;
  private bool _hasDesignationSceneOptions;
  private bool _hasDesignationScriptOptions;
  private bool _hasMediaScriptOptions;
  private bool _hasAVSegmentOptions;
  private bool _hasNotebookOptions;
  private bool _hasNotebookSortOptions;
  private bool _canShowScrollingText;
  private bool _canHideScrollingText;
  private bool _hasDesignationOptions;
  private bool _canPublishAsText;
  private bool _canMarkAsAdmitted;
  private bool _canMarkAsUnadmitted;
  private bool _canMarkL1AsAdmtited;
  private bool _canInsertAnnotations;
  private bool _canCopyZoom;
  private bool _canPasteZoom;
  private bool _canAutoAdvance;
  private bool _isReadOnlyDesignation;

  public MediaTreeContextualMenuViewModel(
    IViewModel target,
    Func<ICaseContext, IAddMediaRecordViewModel> addMediaModelFactory,
    IDataContext dataContext,
    ITranscriptToolkit transcriptToolkit,
    IZoomClipboard zoomClipboard,
    IViewModelContext viewModelContext,
    Lazy<IPluginRegistry>? pluginRegistry = null)
    : base(target, viewModelContext)
  {
    _addMediaModelFactory = addMediaModelFactory;
    _pluginRegistry = pluginRegistry!;
    _zoomClipboard = zoomClipboard;
    TranscriptToolkit = transcriptToolkit;
    DataContext = dataContext;

    // This list holds every command parameter object declared above, 35 in all, so a newly added
    // parameter belongs in this list as well.
    CommandParameters =
    [
      AddNewRecordCommandParameter,
      CreateDesignationReportCommandParameter,
      CreateDocumentCommandParameter,
      CreateTranscriptReportCommandParameter,
      CreateObjectionReportCommandParameter,
      EditMultipleIdsCommandParameter,
      EditMultipleNamesCommandParameter,
      EditMultipleBatesNumbersCommandParameter,
      ImportClipsAsTextCommandParameter,
      ImportDesignationScriptsCommandParameter,
      ImportMediaScriptsCommandParameter,
      ImportTimelineScriptsCommandParameter,
      ImportNotebooksCommandParameter,
      ImportMediaBatesNumbersCommandParameter,
      ImportMediaNamesCommandParameter,
      ExportDesignationScriptsCommandParameter,
      ExportTimelineScriptsCommandParameter,
      ExportMediaScriptsCommandParameter,
      ExportNotebooksCommandParameter,
      ExportExhibitListCommandParameter,
      ExportTranscriptAsTextCommandParameter,
      ExportTranscriptAsSanctionCommandParameter,
      ImageExportCommandParameter,
      VideoExportCommandParameter,
      MediaExportCommandParameter,
      DeleteRecordsCommandParameter,
      DeleteRecordsAndFilesCommandParameter,
      RecordCommandParameter,
      RenumberIdsFromCommandParameter,
      RotateCounterClockwiseCommandParameter,
      RotateClockwiseCommandParameter,
      RotateCommandParameter,
      RotateResetCommandParameter,
      PublishCommandParameter,
      ShowDesignationWizardCommandParameter,
    ];

    // The default option of NotebookTags is placed after the other options.
    NotebookTags.DefaultValuePosition = OptionPosition.Last;

    // NotebookTags_ItemsChanged runs whenever the notebook tag list in the media bar settings
    // changes.
    AppSettings.MediaBar.NotebookTags.ItemsChanged += NotebookTags_ItemsChanged;

    // Options must have their values updated asynchronously.
    this.SetViewSynchronizationEnabled(NotebookTags, true);
    this.SetViewSynchronizationEnabled(Highlighters, true);
  }

  public async Task LoadNotebooks()
  {
    // Notebooks can be null before the first load, so it is treated as an empty array.
    var prev = Notebooks ?? ReadOnlyArray<NotebookMenuItemViewModel>.Empty;

    // A first entry with a non-null Item means the list is already loaded; an empty list or one
    // whose first entry has a null Item goes on to load.
    if (prev.Count > 0 && prev[0].Item != null)
      return;

    if (!ViewModelContext.Case.TryHold(out var caseContext))
      return;

    var presentation = ViewModelContext.NavigationService.Presentation;

    // First load top level notebook collections.
    // This also loads the count of direct descendant notebooks.
    var next = await NotebookMenuItemViewModel.Load(null, caseContext.Repository, presentation);
    Notebooks = next;

    // Load descendants of top level notebooks in the background, load rest of hierarchy.
    Task.Run(async () =>
    {
      try
      {
        await NotebookMenuItemViewModel.LoadChildren(next, true, caseContext.Repository, presentation);
      }
      finally { caseContext.Dispose(); }
    }).HandleFaulted(LogAspect.Notebooks);
  }

  public Task HideScrollingText() => SetScrollingTextVisible(false);
  public Task ShowScrollingText() => SetScrollingTextVisible(true);

  public async Task SetScrollingTextVisible(bool visible)
  {
    if (!ViewModelContext.Case.TryHold(out var caseContext))
      return;

    // The repository opened read-write is disposed before the case hold, because of the nesting
    // order of the two using blocks.
    using (caseContext)
    using (var repo = await caseContext.Repository.OpenReadWrite())
    {
      await TranscriptToolkit.SetScrollingTextVisible(PreparedDesignations.AsReadOnlyArray(), visible, repo);
      // The commit follows the toolkit call, so the visibility change for all prepared
      // designations is written in one commit.
      await repo.CommitChanges();
    }
  }

  public async Task MergeSelectedPageToPage()
  {
    if (!ViewModelContext.Case.TryHold(out var caseContext))
      return;

    using (caseContext)
    {
      // Scenes attached to a Designation are grouped by Parent. For example, scenes A1 and A2
      // under script A plus B1 under script B give two groups, and so two MergePageToPage calls.
      var scripts = PreparedScenes.Where(s => s.Attachment is Designation).GroupBy(s => s.Parent).ToDictionary();

      foreach (var item in scripts)
        await TranscriptToolkit.MergePageToPage(item.Value.AsReadOnlyArray(), true, caseContext);
    }
  }

  public async Task RemoveDesignationOverlaps()
  {
    // Each selected record is mapped to its attachment, or to itself if it has none, and only
    // script records are kept; with none the method returns before touching the case.
    var scripts = SelectedRecords.Select(r => r.GetAttachmentOrSelf()).OfType<IScriptRecord>().ToReadOnly();

    if (scripts.Count == 0)
      return;

    if (!ViewModelContext.Case.TryHold(out var caseContext))
      return;

    using (caseContext)
    {
      // The children of the scripts are loaded before the toolkit looks for overlaps among them.
      await caseContext.Repository.Read(r => r.LoadChildren(scripts));

      try
      {
        await TranscriptToolkit.RemoveDesignationOverlaps(scripts, true, caseContext);
      }
      catch (OperationCanceledException) { }
    }
  }

  public async Task RemoveDuplicates()
  {
    if (!OblaRoContext.Case.TryHold(out var caseContext))
      return;

    using (caseContext)
    {
      var selectedNotebooks = await GetSelectedRecords<Notebook>(true);

      // Runs only when exactly one notebook is selected.
      if (selectedNotebooks.Count != 1)
        return;

      var toBeRemoved = new List<Notebook>();

      await caseContext.Repository.Read(r => r.LoadDescendants(selectedNotebooks, false));

      // The selected notebook plus each descendant notebook that has children. Duplicates are
      // found within each notebook's own children, never across different notebooks.
      var selectedThenDescendants = selectedNotebooks.Concat(selectedNotebooks.SelectMany(r => r.FindDescendants<Notebook>(a => a.HasChildren))).ToReadOnly();

      foreach (var n in selectedThenDescendants)
      {
        var foundMedia = new List<DatabaseId>();
        var foundNative = new List<string>();

        foreach (var child in n.Children)
        {
          // Media children count as duplicates when they share a DatabaseId, and native children
          // when they share a Name. The first occurrence is kept and later ones are queued for
          // removal. For example, children with ids 5, 5, 5 queue two removals. Native children
          // with no name are never queued.
          if (child.Attachment is IMediaRecord media)
          {
            var id = media.DatabaseId;

            if (foundMedia.Contains(id))
              toBeRemoved.Add(child);

            foundMedia.Add(id);
          }
          else if (child.IsNative)
          {
            if (child.Name is string name)
            {
              if (foundNative.Contains(name))
                toBeRemoved.Add(child);

              foundNative.Add(name);
            }
          }
        }
      }

      if (toBeRemoved.Count == 0)
      {
        ViewModelContext.AppMessenger.Notify("No duplicates found.");
        return;
      }

      var dialog = NavigationService.CreateMessageDialog();

      // ToQuantity with ShowQuantityAs.None yields just the word, so a count of 1 reads "entry"
      // and 3 reads "entries".
      dialog.Configure($"Are you sure to want to remove {toBeRemoved.Count} duplicate " +
        $"notebook {"entries".ToQuantity(toBeRemoved.Count, ShowQuantityAs.None)}?", "Remove Duplicates", "Yes", null, "No");

      // The No button is placed before the Yes button.
      dialog.ButtonOrder = MessageBoxButtonOrder.NoAndYes;
      dialog.Icon = MessageBoxIcon.Question;

      var result = await dialog.ShowDialog();

      if (result != DialogResult.Yes)
        return;

      // A fresh parameter suppresses the delete command's own confirmation prompt, since the user
      // has already confirmed in the dialog above.
      var parameter = new DeleteRecordsCommandParameter
      {
        Records = toBeRemoved.AsReadOnlyArray(),
        SuppressConfirmationPrompt = true
      };

      await Commands.DeleteRecords.Execute(parameter);
      // ToQuantity includes the number, so 2 removals read "Removed 2 duplicates".
      ViewModelContext.AppMessenger.Notify("Removed " + "duplicates".ToQuantity(toBeRemoved.Count));
    }
  }

  public async Task AddPagesToSelected()
  {
    if (!OblaRoContext.Case.TryHold(out var caseContext))
      return;

    using (caseContext)
    {
      var docs = await GetSelectedRecords<Document>(true);

      // Runs only when exactly one document is selected.
      if (docs.Count != 1)
        return;

      var folder = docs[0].GetAbsoluteFolderPath();
      // The file dialog opens in the document's folder and offers the image extensions from the
      // media registration settings.
      var filter = new FileFilter("All Page Files", OblaRoContext.AppSettings.MediaRegistration.ImageFileExtensions.ToArray());
      var result = await NavigationService.ShowOpenFileDialog(filter, folder, "Add Pages");

      // Nothing happens if the dialog is cancelled or no file is picked.
      if (!result.Result || result.Paths.Count == 0)
        return;

      // The chosen files are registered as children of the selected document, and the notification
      // then reports how many were added.
      await caseContext.MediaRegistrar.AddChildren(result.Paths, docs[0]);

      ViewModelContext.AppMessenger.Notify($"Added {"pages".ToQuantity(result.Paths.Count)} to '{docs[0].GetLabel()}'");
    }
  }

  public async Task AddSegmentsToSelected()
  {
    if (!OblaRoContext.Case.TryHold(out var caseContext))
      return;

    using (caseContext)
    {
      var audiovisuals = await GetSelectedRecords<Audiovisual>(true);

      // Mirrors AddPagesToSelected but requires exactly one audiovisual record and filters by the
      // audiovisual extensions.
      if (audiovisuals.Count != 1)
        return;

      var folder = audiovisuals[0].GetAbsoluteFolderPath();
      var extensions = OblaRoContext.AppSettings.MediaRegistration.AudiovisualFileExtensions.ToArray();
      var filter = new FileFilter("Audiovisual Files", extensions);
      var result = await NavigationService.ShowOpenFileDialog(filter, folder, "Add Segments");

      if (!result.Result || result.Paths.Count == 0)
        return;

      await caseContext.MediaRegistrar.AddChildren(result.Paths, audiovisuals[0]);

      ViewModelContext.AppMessenger.Notify($"Added {"segments".ToQuantity(result.Paths.Count)} to '{audiovisuals[0].GetLabel()}'");
    }
  }

  public async Task AddNotebookToSelected()
  {
    if (!OblaRoContext.Case.TryHold(out var caseContext))
      return;

    using (caseContext)
    {
      var selected = await GetSelectedRecords<Notebook>(true);
      // The new notebook goes under the selection only when exactly one notebook is selected and
      // it does not require an attachment; otherwise null is passed as the parent.
      var notebook = selected.Count == 1 && !selected[0].IsAttachmentRequired ? selected[0] : null;
      var add = new Notebook(DataContext)
      {
        Name = "New Notebook"
      };

      // The label in the notification is read from the new notebook after AddRecord completes.
      await AddRecord(add, notebook, null, caseContext);
      ViewModelContext.AppMessenger.Notify($"Added '{add.GetLabel()}'");
    }
  }
}
