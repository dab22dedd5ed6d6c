/*
 * Builds print jobs from a set of case records, lets the user pick a printer, template and
 * job-splitting options, and keeps a paged preview current. When the view appears,
 * InitializePreview loads the printers, picks a printer and a template, and then runs the printer
 * and template handlers, and the printer handler opens a print session. Any change then calls
 * InvalidatePreview, which sets dirty flags and schedules Validate. Validate copies the template
 * fields and runs UpdatePreview, which rebuilds the jobs, the page info and the shown page as the
 * flags require. On Yes, the printer is checked for readiness and the dialog's choices are written
 * back to the application print settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Printing;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPrintDialogViewModel))]
public class PrintDialogViewModel: CaseScopedDialogViewModel, IPrintDialogViewModel
{
   private readonly Func<IEditLabelFieldViewModel> _fieldEditorFactory;
   private readonly PrintSettings _defaultSettings;
   private readonly ISystemInfo _systemInfo;
   /// <summary>
   /// Gates scheduling in InvalidatePreview and Validate. Before InitializePreview sets it,
   /// invalidations only set dirty flags. It is separate from IsPreviewInitialized, which is set
   /// only after an UpdatePreview pass completes.
   /// </summary>
   private        bool            _hasPreviewInitialized;
   private        int             _previewPageCount;
   private        IPrinter?       _selectedPrinter;
   private        PrintTemplate?  _selectedTemplate;
   private        LabelField?     _selectedField;
   private        string?         _printerStatus;
   private        bool            _isPreviewInitialized;
   private        bool            _isPreviewLoaded;
   /// <summary>
   /// One-based page number of the page shown in the preview.
   /// </summary>
   private        int             _previewPageNumber = 1;
   private        bool            _includeNestedAnnotations;
   private        bool            _hasSubNotebook;
   private        bool            _isPrintingFromNotebooks;
   private        bool            _newJobPerNotebook;
   private        bool            _newJobPerDocument;
   private        IReadOnlyArray<PrintJobPage> _previewPages = ReadOnlyArray<PrintJobPage>.Empty;

   public PrintDialogViewModel(IReadOnlyArray<ICaseRecord> records, ICaseContext caseContext, ISystemInfo systemInfo, Func<IEditLabelFieldViewModel> fieldEditorFactory, IPrintViewModelContext printContext): base(caseContext, printContext)
   {
      _defaultSettings = new PrintSettings();
      _defaultSettings.SetDefaults();

      _fieldEditorFactory = fieldEditorFactory;
      _systemInfo = systemInfo;
      // The dialog edits a clone of the application print settings, so its changes reach the
      // application settings only when OnYesResult copies them back.
      Settings = OblaRoContext.AppSettings.Printing.Clone(true);

      AllRecords = records;
      // True if any record is a container notebook. GetPrintJobs uses it to decide whether
      // NewJobPerNotebook or NewJobPerDocument controls how jobs are split.
      IsPrintingFromNotebooks = AllRecords.Any(r => r is Notebook { IsContainer: true });

      // Any notebook, container or not, switches the help topic.
      if(records.OfType<Notebook>().Any())
      {
         HelpTopicParameter.Topic = HelpTopic.PrintingNotebooks;
      }

      DisplayName = "Print";
      PreviewModel = PrintContext.CreatePreviewModel();
   }

   public ObservableList<IPrinter> Printers { get; }                                                        = new();
   public ShowHelpTopicCommandParameter HelpTopicParameter { get; }                                         = new() {Topic = HelpTopic.PrintingDocuments};

   /// <summary>
   /// Dirty flags read by UpdatePreview. Records means the jobs must be rebuilt, Pages means the
   /// page info must be recomputed, and Preview means the settings must be recopied and the shown
   /// page chosen again. Each flag is cleared only after its step finishes.
   /// </summary>
   protected  bool IsRecordsInvalidated { get; set; }
   protected  bool IsPagesInvalidated   { get; set; }
   protected  bool IsPreviewInvalidated { get; set; }

   protected IReadOnlyArray<ICaseRecord> AllRecords { get; set; }

   public IPrintSession?              Session     { get; set; }
   public IPrintViewModelContext      PrintContext => (IPrintViewModelContext)ViewModelContext;
   public PrintSettings               Settings    { get;          }

   public IReadOnlyArray<PrintJobPage> PreviewPages
   {
      get { return _previewPages; }
      set
      {
         if(!Notifier.SetProperty(ref _previewPages, value)) return;

         // The same page number stays in view when the new list has it, else the first page is
         // shown, else nothing. For example, if page 3 is showing and the new list holds pages 1
         // and 2, page 1 is shown.
         int pageNumber = PreviewModel.Page?.PageNumber ?? 0;
         var page = value?.FirstOrDefault(p => p.PageNumber == pageNumber) ?? value?.FirstOrDefault();
         PreviewModel.Page = page;
         OnPropertyChanged(nameof(PreviewPages));
      }
   }

   public string? PrinterStatus
   {
      get { return _printerStatus; }
      set { Notifier.SetProperty(ref _printerStatus, value); }
   }

   public int PreviewPageNumber
   {
      get { return _previewPageNumber; }
      set
      {
         // The value is constrained to the range 1 to PreviewPageCount before it is stored. Paging
         // only needs a new render, so the jobs and the page info are not rebuilt.
         value = value.Constrain(1, PreviewPageCount);
         if(!Notifier.SetProperty(ref _previewPageNumber, value)) return;

         InvalidatePreview(true, false);
         OnPropertyChanged(nameof(HasPreviousPreviewPage));
         OnPropertyChanged(nameof(HasNextPreviewPage));
         OnPropertyChanged(nameof(PreviewPageNumber));
      }
   }

   public int PreviewPageCount
   {
      get { return _previewPageCount; }
      set
      {
         if(!Notifier.SetProperty(ref _previewPageCount, value)) return;

         OnPropertyChanged(nameof(HasPreviousPreviewPage));
         OnPropertyChanged(nameof(HasNextPreviewPage));
         OnPropertyChanged(nameof(HasPages));
         OnPropertyChanged(nameof(PreviewPageCount));
      }
   }

   public bool HasPreviousPreviewPage => PreviewPageNumber > 1;
   public bool HasNextPreviewPage     => PreviewPageNumber < PreviewPageCount;
   public bool HasPages               => PreviewPageCount > 0;

   public IPrinter? SelectedPrinter
   {
      get { return _selectedPrinter; }
      set
      {
         if(!Notifier.SetProperty(ref _selectedPrinter, value)) return;
         // The setter does not await the session restart. Faults from it go to HandleFaulted.
         OnSelectedPrinterChanged().HandleFaulted();
         OnPropertyChanged(nameof(SelectedPrinter));
      }
   }

   public PrintTemplate? SelectedTemplate
   {
      get { return _selectedTemplate; }
      set
      {
         if(!Notifier.SetProperty(ref _selectedTemplate, value)) return;

         OnSelectedTemplateChanged();
         OnPropertyChanged(nameof(SelectedTemplate));
      }
   }

   public LabelField? SelectedField
   {
      get { return _selectedField; }
      set
      {
         // The change-notification subscription moves from the old field to the new one, so edits
         // to the selected field re-render the preview without rebuilding the jobs.
         var oldField = _selectedField;
         if(!Notifier.SetProperty(ref _selectedField, value)) return;

         if(oldField != null)
            oldField.PropertyChanged -= HandleFieldPropertyChanged;

         if(value != null)
            value.PropertyChanged += HandleFieldPropertyChanged;

         OnPropertyChanged(nameof(HasSelectedField));
         OnPropertyChanged(nameof(SelectedField));
      }
   }

   public async Task SaveToPdf()
   {
      // The jobs are built fresh here, not taken from the preview session, and are placed in the
      // session before the dialog closes with Yes.
      if(Session == null || !CanSaveToPdf) return;

      var jobs = await GetPrintJobs();
      Session.Jobs.SetItems(jobs.ToReadOnly());

      IsSavingToPdf = true;
      await TryClose(DialogResult.Yes);
   }

   public bool CanSaveToPdf
      => Globals.HasFeature_Obsidian;

   public async Task EditSelectedField()
   {
      var field = SelectedField;
      if(field == null) return;

      var editor = _fieldEditorFactory();
      editor.Field = field;
      await NavigationService.Show<DialogResult>(editor);

      // Once the editor dialog returns, the shown page is cleared, and after a short pause the
      // records, the pages and the render are all invalidated.
      PreviewModel.Page = null;
      await Task.Delay(100);
      InvalidatePreview(true, true);
   }

   public bool IsSavingToPdf { get; private set; }
   public bool HasSelectedField => SelectedField != null;

   public bool HasSubNotebook
   {
      get { return _hasSubNotebook; }
      set { Notifier.SetProperty(ref _hasSubNotebook, value); }
   }

   public bool IsPreviewInitialized
   {
      get { return _isPreviewInitialized; }
      set { Notifier.SetProperty(ref _isPreviewInitialized, value); }
   }

   public bool IsPreviewLoaded
   {
      get { return _isPreviewLoaded; }
      set { Notifier.SetProperty(ref _isPreviewLoaded, value); }
   }

   public bool IsPrintingFromNotebooks
   {
      get { return _isPrintingFromNotebooks; }
      set { Notifier.SetProperty(ref _isPrintingFromNotebooks, value); }
   }

   public bool NewJobPerDocument
   {
      get { return _newJobPerDocument; }
      set
      {
         if(!Notifier.SetProperty(ref _newJobPerDocument, value)) return;

         InvalidatePreview(true, true);
         OnPropertyChanged(nameof(NewJobPerDocument));
      }
   }

   public bool NewJobPerNotebook
   {
      get { return _newJobPerNotebook; }
      set
      {
         if(!Notifier.SetProperty(ref _newJobPerNotebook, value)) return;

         InvalidatePreview(true, true);
         OnPropertyChanged(nameof(NewJobPerNotebook));
      }
   }

   public bool IncludeNestedAnnotations
   {
      get { return _includeNestedAnnotations; }
      set
      {
         if(!Notifier.SetProperty(ref _includeNestedAnnotations, value)) return;

         InvalidatePreview(true, true);
         OnPropertyChanged(nameof(IncludeNestedAnnotations));
      }
   }

   public IPrintPreviewViewModel PreviewModel { get; }

   public void HandlePrinterPropertiesClick()
   {
      // This does nothing until a session exists and reports that it has properties.
      if(Session?.HasProperties ?? false)
      {
         Session.EditProperties().HandleFaulted();
      }
   }

   public void HandlePreviousPreviewPageClick()
   {
      // Both paging handlers check the bound first. The PreviewPageNumber setter also constrains
      // the value.
      if(HasPreviousPreviewPage)
      {
         --PreviewPageNumber;
      }
   }

   public void HandleNextPreviewPageClick()
   {
      if(HasNextPreviewPage)
      {
         ++PreviewPageNumber;
      }
   }

   protected override Task OnYesResult()
   {
      // UpdatePreview forces IncludeSubnotebooks to false when no record is a notebook. Restoring
      // the stored value here keeps that forced false from overwriting the saved preference.
      if(!HasSubNotebook)
      {
         Settings.IncludeSubnotebooks = OblaRoContext.AppSettings.Printing.IncludeSubnotebooks;
      }

      Settings.NewJobPerDocument       = NewJobPerDocument;
      Settings.NewJobPerNotebook       = NewJobPerNotebook;
      Settings.IncludeNestedAnnotations = IncludeNestedAnnotations;
      // If no printer is selected, the previously saved printer name is kept.
      Settings.Printer                  = SelectedPrinter?.Name ?? Settings.Printer;

      Settings.CopyTo(OblaRoContext.AppSettings.Printing);
      return base.OnYesResult();
   }

   protected async Task<IReadOnlyList<IPrintJob>> GetPrintJobs()
   {
      // One read context is opened for the whole call and shared by every descendant load. It is
      // disposed when the method returns.
      using var repo = await CaseContext.Repository.OpenRead();

      bool createNewJob       = IsPrintingFromNotebooks ? NewJobPerNotebook : NewJobPerDocument;
      bool createSingleJob    = !createNewJob;
      string           jobName;
      List<IPrintJob>? jobs;

      // Single-job mode reads AllRecords[0] and AllRecords[^1], so it needs at least one record.
      // With records A, B and C, the job is named "A to C" from their print-job names. With only
      // A, it is named "A".
      if(createSingleJob)
      {
         var toPrint = await GetRecordsToPrint(AllRecords, repo);

         string firstName = GetPrintJobName(AllRecords[0]);
         string lastName  = GetPrintJobName(AllRecords[^1]);

         if(AllRecords.Count == 1)
         {
            jobName = firstName;
         }
         else
         {
            jobName = firstName + " to " + lastName;
         }
         return [new PrintJob(jobName, toPrint, PrintContext)];
      }

      // Split mode makes one job per top-level record, each holding that record and its printable
      // descendants.
      jobs = [];

      foreach(var record in AllRecords)
      {
         jobName = GetPrintJobName(record);

         var toPrint = await GetRecordsToPrint(record, repo);
         var job     = new PrintJob(jobName, toPrint, PrintContext);
         jobs.Add(job);
      }
      return jobs;
   }

   /// <summary>
   /// Media records use their barcode and non-container notebooks use their attachment's barcode.
   /// Other records use their name, and "OblaRo" is used when the chosen value is null.
   /// </summary>
   protected string GetPrintJobName(ICaseRecord record)
   {
      string? name = string.Empty;
      switch(record)
      {
         case IMediaRecord { } mediaRecord:                    name = mediaRecord.Barcode;        break;
         case Notebook { IsContainer: false } nb:              name = nb.Attachment?.Barcode;     break;
         default:                                              name = record.Name;                break;
      }
      return name ?? "OblaRo";
   }

   /// <summary>
   /// Wraps one record in a one-element array, so a single top-level record goes through the same
   /// walk as a list.
   /// </summary>
   protected Task<IReadOnlyArray<IMediaRecord>> GetRecordsToPrint(ICaseRecord record, IRepositoryReadContext repo)
      => GetRecordsToPrint(ReadOnlyArray.AsReadOnlyArrayOf(record), repo);

   protected async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToPrint(IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo)
   {
      // Records are visited in order, and each record's own entry comes before its descendants, so
      // the output follows a depth-first walk of the tree. A Document never adds an entry for
      // itself and contributes only through its descendants.
      var toPrint = new List<IMediaRecord>();
      foreach(var record in records)
      {
         if(CanPrintRecord(record, out var rec) && rec is not Document)
         {
            toPrint.Add(rec!);
         }

         if(CanPrintDescendantRecords(record, out var parent))
         {
            toPrint.AddRange(await GetDescendantRecordsToPrint(parent!, repo));
         }
      }
      return toPrint.AsReadOnlyArray();
   }

   protected async Task<IReadOnlyArray<IMediaRecord>> GetDescendantRecordsToPrint(IParentRecord parent, IRepositoryReadContext repo)
   {
      // The parent is checked again here because this method is also reached through recursion,
      // where the checks in the caller apply to different records.
      if(!CanPrintDescendantRecords(parent, out var ancestor))
      {
         return ReadOnlyArray<IMediaRecord>.Empty;
      }

      // Children are loaded from the shared read context before the filters below are applied.
      await parent.LoadChildren(repo);
      var children = parent.Children.ToReadOnly<ICaseRecord>();

      switch(parent)
      {
         // Indexing children[0] depends on CanPrintDescendantRecords having already rejected a
         // parent whose ChildCount is 0.
         case Document doc when Settings.IsFirstPageOnly:
            children = children[0].AsReadOnlyArrayOf();
         break;
         case Document or IAudiovisualRecord or ISegmentRecord or Page or IScriptRecord: break;
         // When sub-notebooks are excluded, only child notebooks that have an attachment are kept.
         // The cast requires every child of a notebook to be a Notebook.
         case Notebook nb when !Settings.IncludeSubnotebooks:
            children = children.Where(c => ((Notebook)c).Attachment != null).ToReadOnly();
         break;
         case Notebook: break;
         // Any other parent type contributes no descendants.
         default: children = ReadOnlyArray<IMediaRecord>.Empty; break;
      }

      // An empty child list stops the recursion here. Otherwise GetRecordsToPrint recurses into
      // each child.
      if(children.Count == 0)
      {
         return ReadOnlyArray<IMediaRecord>.Empty;
      }
      return await GetRecordsToPrint(children, repo);
   }

   protected bool CanPrintRecord(ICaseRecord record, out IMediaRecord? printableRecord)
   {
      // The printable record is the record itself when it is a media record, else the attachment
      // of a notebook. Anything else cannot be printed.
      printableRecord = record as IMediaRecord ??
                        (record as Notebook)?.Attachment;
      if(printableRecord == null)
         return false;

      // In annotation-only mode, the output is replaced by the attachment-or-self of the record,
      // and only a Clip or a Treatment qualifies.
      if(Settings.IncludeOnlyAnnotations)
      {
         var att = record?.GetAttachmentOrSelf();
         printableRecord = att as IMediaRecord;
         return att is Clip or Treatment;
      }

      // Script records are never printed themselves, but CanPrintDescendantRecords still lets
      // their children through.
      if(printableRecord is IScriptRecord)
         return false;

      return true;
   }

   protected bool CanPrintDescendantRecords(ICaseRecord record, out IParentRecord? parentRecord)
   {
      parentRecord = record?.GetAttachmentOrSelf() as IParentRecord;
      if(parentRecord == null || parentRecord.ChildCount == 0)
         return false;

      // In annotation-only mode, a Page or a Document is decided here by IncludeNestedAnnotations
      // alone, before the switch below is reached.
      if(Settings.IncludeOnlyAnnotations && parentRecord is Page or Document)
         return IncludeNestedAnnotations;

      // Cases are checked in order. For example, with annotation-only mode off and
      // IncludeNestedAnnotations false, a Page parent returns false, so only the page itself is
      // printed.
      switch(record, parentRecord) // Do not print any child records of parentRecord due to settings:
      {
         case (ISceneRecord, IAudiovisualRecord): return false;
         case (_, Page) when !IncludeNestedAnnotations: return false;
         case (_, ISegmentRecord) when !IncludeNestedAnnotations: return false;

         case (_, Notebook): return true;
         case (_, IScriptRecord): return true;
         default: break;
      };

      return true;
   }

   protected async Task InitializePreview()
   {
      // The printer query runs alongside a 500 ms delay, so the delay sets the least time before
      // the list is shown. Shared printers come first, sorted by host and then by name, followed
      // by local printers sorted by name.
      var delayTask = Task.Delay(500);
      var printers  = await _systemInfo.GetPrinters();
      printers = printers.Where(p => p.IsShared).OrderBy(p => p.Hostname).ThenBy(p => p.Name)
                         .Concat(printers.Where(p => !p.IsShared).OrderBy(p => p.Name)).ToList();

      await delayTask;

      Printers.SetItems(printers.ToReadOnly());
      PreviewModel.Page = null;

      IncludeNestedAnnotations = Settings.IncludeNestedAnnotations;
      // The backing fields are set directly, so the setters do not start a session or invalidate
      // anything yet. The printer chosen is the one with the saved name, else the system default,
      // else the first printer.
      _selectedPrinter          = printers.FirstOrDefault(p =>  p.Name == Settings.Printer) ??
                         printers.FirstOrDefault(p => p.IsDefault) ?? printers.FirstOrDefault();
      var templates = Settings.Templates.ReadOnly;
      // The template chosen is the one whose name matches the saved template. Failing that, it is
      // the second template when there is more than one, else the first, else null. For example,
      // with templates X, Y and Z and no match, Y is chosen.
      _selectedTemplate        = templates.FirstOrDefault(t => t.Name == Settings.Template?.Name) ??
                         (templates.Count > 1 ? templates[1] : templates.FirstOrDefault());

      _hasPreviewInitialized = true;

      // With no printers found, a warning is shown and no session or preview is started.
      if(printers.Count == 0)
      {
         await Task.Delay(1000);
         string msg = "Unable to print because no printers were found.".NL2() +
                      "Please connect a printer and ensure that the appropriate printing services are enabled and running on the system.";
         await NavigationService.ShowWarningDialog(msg, "Unable to Print", true);
         return;
      }

      // Now that _hasPreviewInitialized is set, these handler calls schedule a Validate pass.
      await Task.Delay(500);
      await OnSelectedPrinterChanged();
      await Task.Delay(500);
      OnSelectedTemplateChanged();

      OnPropertyChanged(nameof(SelectedPrinter));
      OnPropertyChanged(nameof(SelectedTemplate));
   }

   protected void UpdateFields()
   {
      var template = SelectedTemplate;
      // Guard.IsNotNull throws when no template is selected. Each Validate pass replaces the
      // settings fields with fresh clones of the template's fields.
      Guard.IsNotNull(template);

      Settings.Fields.SetItems(template.Fields.SelectClonesToReadOnly(false));
   }

   protected async Task UpdatePreview()
   {
      var session = Session;
      // Nothing happens until the view is shown and a session exists.
      if(!IsShown || session == null) return;

      if(IsPreviewInvalidated)
      {
         Settings.CopyTo(PreviewModel.Settings);
      }

      var jobs = session.Jobs.ReadOnly;
      if(IsRecordsInvalidated)
      {
         jobs = (await GetPrintJobs()).ToReadOnly();

         // HasSubNotebook follows whether any record is a notebook. Without one,
         // IncludeSubnotebooks is forced to false.
         if(AllRecords.OfType<Notebook>().Any())
            HasSubNotebook = true;
         else
         {
            HasSubNotebook                 = false;
            Settings.IncludeSubnotebooks = false;
         }
         session.Jobs.SetItems(jobs);
         IsRecordsInvalidated = false;
      }

      var pages = PreviewPages;
      int count = pages?.Count ?? 0;

      if(IsPagesInvalidated)
      {
         // Page info is computed through a token from GetPageInfoOp. If the token is cancelled,
         // the method returns with Pages still marked dirty, so a later pass can retry.
         using(var token = PrintContext.GetPageInfoOp.CreateToken())
         {
            pages = await token.Run(t =>
            {
               try
               {
                  return PrintContext.GetPageInfo(session, jobIndex: null, status: t);
               }
               catch(OperationCanceledException)
               {
                  return ReadOnlyArray<PrintJobPage>.Empty;
               }
            }, ExecutionHint.Fast);
            if(token.IsCancellationRequested) return;
         }

         PreviewPages = pages;
         count        = pages?.Count ?? 0;
         IsPagesInvalidated = false;
      }

      PreviewPageCount = count;

      if(PreviewPageCount > 0)
      {
         // An out-of-range page number is corrected through the setter. That invalidates the
         // render again, and the rest of this pass is left to the next one.
         bool needPageUpdate = PreviewPageNumber < 1 || PreviewPageNumber > PreviewPageCount;
         if(needPageUpdate)
         {
            PreviewPageNumber = PreviewPageNumber.Constrain(1, PreviewPageCount);
            return;
         }
      }

      // An empty paper size shows no page.
      if(Settings.PaperSizeInches is { IsEmpty: true })
      {
         PreviewModel.Page = null;
         return;
      }

      if(IsPreviewInvalidated)
      {
         // The shown page is taken by zero-based index. For example, page number 2 takes pages[1],
         // and an index outside the page count leaves the preview empty.
         int index = PreviewPageNumber - 1;
         PreviewModel.Page = null;
         if(index >= 0 && index < count)
         {
            PreviewModel.Page = pages?[index];
         }
         IsPreviewInvalidated = false;
      }

      IsPreviewInitialized = true;
      IsPreviewLoaded    = true;
      return;
   }

   protected override async Task<bool> ValidateYesResult()
   {
      var printer = SelectedPrinter;
      if(printer == null) return false;

      // The printer is refreshed so that IsReady and Status are current. A printer that is not
      // ready needs the user's confirmation before printing goes ahead.
      await printer.Refresh();

      if(!printer.IsReady)
      {
         var dialog = NavigationService.CreateMessageDialog();
         dialog.Icon = MessageBoxIcon.Warning;
         string msg =   $"The printer \"{printer.Name}\" reported the following, which may".NL() +
                        "cause problems when printing:".NL2() +
                        $"\"{printer.Status}\"".NL2() +
                        "Would you like to proceed with printing?";
         if(await dialog.ShowDialog(msg, "Print", "Continue Printing", "Cancel", buttonOrder: MessageBoxButtonOrder.CancelCenterOk) != DialogResult.Yes)
         {
            return false;
         }
      }
      return await base.ValidateYesResult();
   }

   protected override void OnViewAppeared()
   {
      base.OnViewAppeared();
      (NewJobPerDocument, NewJobPerNotebook) = (Settings.NewJobPerDocument, Settings.NewJobPerNotebook);
      InitializePreview().HandleFaulted();
      // This subscription is removed in OnViewDisappeared.
      Settings.PreviewSettingChanged += HandlePreviewSettingsChanged;
   }

   protected override void OnViewDisappeared()
   {
      Settings.PreviewSettingChanged -= HandlePreviewSettingsChanged;
      PreviewModel.Content.Clear();
      PreviewModel.Page = null;
      base.OnViewDisappeared();
   }

   protected void OnSelectedTemplateChanged()
   {
      var template = SelectedTemplate;
      // A null template is ignored.
      if(template == null) return;

      Settings.Template = template;
      PreviewModel.Page = null;
      InvalidatePreview(true, true);
   }

   protected async Task OnSelectedPrinterChanged()
   {
      var printer = SelectedPrinter;

      if(printer != null)
      {
         await printer.Refresh();
         string? docName = null;
         // The document name is taken only when the first notebook in AllRecords is a container. A
         // container notebook later in the list is not used.
         if(AllRecords.OfType<Notebook>().FirstOrDefault() is { IsContainer: true } nb)
            docName = nb.Name;

         Session = await PrintContext.PrintService.BeginSession(printer, Settings, docName);
      }

      // The preview is invalidated even when no printer is selected.
      InvalidatePreview(true, true);
   }

   private void InvalidatePreview(bool render, bool pages, int validationDelay = 300)
   {
      // pages marks the records and the pages dirty, and render marks only the shown page dirty.
      // The flags add up over several calls. Validate is scheduled through the notifier's
      // throttled invoke with validationDelay, so one pass can serve several quick changes.
      if(pages)
      {
         IsRecordsInvalidated = true;
         IsPagesInvalidated   = true;
      }
      if(render)
      {
         IsPreviewInvalidated = true;
      }
      if(!_hasPreviewInitialized) return;

      Notifier.InvokeThrottled(Validate, validationDelay, true);
   }

   private void Validate()
   {
      // This checks the flag again when the scheduled call runs.
      if(!_hasPreviewInitialized) return;
      UpdateFields();
      UpdatePreview().HandleFaulted();
   }

   private void HandlePreviewSettingsChanged(object? sender, EventArgs e)
   {
      // A preview setting change rebuilds everything, while a field edit only re-renders the
      // preview.
      PreviewModel.Page = null;
      InvalidatePreview(true, true);
   }

   private void HandleFieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      PreviewModel.Page = null;
      InvalidatePreview(true, false);
   }
}
