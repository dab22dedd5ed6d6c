/*
 * Backs a dialog that creates documents from a set of case records. When the view appears, it
 * builds display values from Records: a short list of IDs, a default name, preselected treatment
 * options and captions that depend on how many records are notebooks. On Yes, the typed ID is
 * trimmed and checked for format. If the format is valid, it is also checked against a read-only
 * repository for prior use. Either failure sets Error and makes the Yes validation fail.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Commands;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(ICreateDocumentViewModel))]
    public class CreateDocumentViewModel : CaseScopedDialogViewModel, ICreateDocumentViewModel
    {
        private IReadOnlyArray<ICaseRecord> _records;
        private string _mediaIds;
        private string _mediaIdCaption;
        private string _error;
        private bool _hasNotebooks;
        private string _selectedRecordsCaption;
        private string _newDocumentID;
        private string _newDocumentName;
        private bool _areTreatmentsNewPages;
        private bool _areTeratmentsNewRecords;
        private bool _hasTreatments;
        private bool _areTreatmentsIgnored;

        public CreateDocumentViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            DisplayName = "Create Documents";
        }

        /// <summary>
        /// An ID that fails IsValidId stays Invalid and never opens the repository, so only a
        /// well-formed ID is checked for uniqueness. Any result other than Invalid or InUse is
        /// accepted.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            // A null ID becomes empty and surrounding spaces are removed, so '  AB12 ' is
            // validated and stored as 'AB12'.
            var id = NewDocumentID?.Trim() ?? string.Empty;
            var validation = MediaIdValidationResult.Invalid;

            if (BarcodeHelper.IsValidId(id))
            {
                using (var repo = await CaseContext.Repository.OpenRead())
                {
                    validation = await BarcodeHelper.ValidateNewId(id, repo);
                }
            }

            switch (validation)
            {
                case MediaIdValidationResult.Invalid:
                    Error = "Please use a valid ID consisting only of letters and numbers.";
                    return false;

                case MediaIdValidationResult.InUse:
                    Error = $"The ID '{id}' is already in use. Please use a different ID.";
                    return false;
            }

            // Storing the trimmed ID goes through the setter, which clears Error if the text
            // changed. The explicit clear below covers an unchanged ID.
            NewDocumentID = id;
            Error = null;
            return await base.ValidateYesResult();
        }

        protected override async Task OnYesResult()
        {
            await base.OnYesResult();

            var mediaBarSettings = AppSettings.MediaBar;
        }

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();

            var mediaBarSettings = AppSettings.MediaBar;

            // Records must be assigned before the view appears, because Take and Count are used on
            // it directly.
            var records = Records;
            var take = 5;

            // Each label is the first non-null of the three media barcodes or the notebook name,
            // else an empty string. A media record with a null barcode therefore shows as an empty
            // entry.
            var mediaIds = string.Join(", ", records.Take(take).Select(r
                => (r as IL1Media)?.Barcode
                ?? (r as IL2Media)?.Barcode
                ?? (r as IL3Media)?.Barcode
                ?? (r as Notebook)?.Name ?? string.Empty));

            // With 8 records, five labels are joined and ', and 3 more' is appended. N0 groups the
            // digits of large counts.
            if (records.Count > take)
            {
                mediaIds += $", and {records.Count - take:N0} more";
            }

            MediaIds = mediaIds;
            NewDocumentName = CreateDocumentNaming.GetDefaultDocumentName(records);

            // Treatment options apply only if any record has Treatment relations under
            // RelationScope.All. Without any, the ignore option is set and the other two flags
            // keep their prior values.
            var treatments = records.SelectMany(r => r.FindRelations<Treatment>(RelationScope.All)).ToList();
            HasTreatments = treatments.Count > 0;
            AreTreatmentsIgnored = !HasTreatments;

            if (HasTreatments)
            {
                // The app setting preselects one option. AsTreatmentRecords sets
                // AreTreatmentsNewRecords, FlattenedAsPages sets AreTreatmentsNewPages, and the
                // other flag is cleared.
                var treatmentHandling = AppSettings.MediaRegistration.DefaultCreateDocumentTreatmentHandling;
                AreTreatmentsNewRecords = treatmentHandling == CreateDocumentTreatmentHandling.AsTreatmentRecords;
                AreTreatmentsNewPages = treatmentHandling == CreateDocumentTreatmentHandling.FlattenedAsPages;
            }

            var notebooks = records.ToReadOnlyWhereOfType<Notebook>() ?? ReadOnlyArray<Notebook>.Empty;
            var allNotebooks = notebooks.Count == records?.Count;
            // This is true when every selected notebook has an attachment, including when there
            // are no notebooks. HasNotebooks is its inverse, so it marks at least one notebook
            // without an attachment.
            var noNotebooksWithoutAttachments = !notebooks.Any(n => n.Attachment == null);

            HasNotebooks = !noNotebooksWithoutAttachments;
            SelectedRecordsCaption = HasNotebooks ? "Exhibits in selected notebooks only" : "Selected exhibits only";

            // All-notebooks is checked first. An empty selection counts as all notebooks (0 == 0)
            // and gets 'Notebooks', while a single media record with no notebooks gets 'Media ID'.
            if (allNotebooks)
            {
                MediaIdCaption = records?.Count == 1 ? "Notebook" : "Notebooks";
            }
            else if (noNotebooksWithoutAttachments)
            {
                MediaIdCaption = records?.Count == 1 ? "Media ID" : "Media IDs";
            }
            else
            {
                MediaIdCaption = "Media/Notebooks";
            }
        }

        /// <summary>
        /// Both return null when Records is null or holds no record of the matching type. The
        /// parent form also returns null when the first child record has no parent.
        /// </summary>
        public string FirstMediaId => Records?.OfType<IMediaRecord>().FirstOrDefault()?.Barcode;
        public string FirstParentMediaId => Records?.OfType<IChildMediaRecord>().FirstOrDefault()?.Parent?.Barcode;

        public string MediaIdCaption
        {
            get => _mediaIdCaption;
            set => Notifier.SetProperty(ref _mediaIdCaption, value);
        }

        public string MediaIds
        {
            get => _mediaIds;
            set => Notifier.SetProperty(ref _mediaIds, value);
        }

        public string SelectedRecordsCaption
        {
            get => _selectedRecordsCaption;
            set => Notifier.SetProperty(ref _selectedRecordsCaption, value);
        }

        public IReadOnlyArray<ICaseRecord> Records
        {
            get => _records;
            set => Notifier.SetProperty(ref _records, value);
        }

        public string Error
        {
            get => _error;
            set
            {
                // Notifications are raised only on a real change. HasError is raised too, because
                // it is computed from Error.
                if (!Notifier.SetProperty(ref _error, value, out var oldValue, true))
                    return;

                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(Error);

        public bool HasNotebooks
        {
            get => _hasNotebooks;
            set => Notifier.SetProperty(ref _hasNotebooks, value);
        }

        public string NewDocumentID
        {
            get => _newDocumentID;
            set
            {
                if (!Notifier.SetProperty(ref _newDocumentID, value, out var oldValue, true))
                    return;

                // Editing the ID clears any earlier validation message.
                Error = null;
                OnPropertyChanged(nameof(NewDocumentID));
            }
        }

        public string NewDocumentName
        {
            get => _newDocumentName;
            set => Notifier.SetProperty(ref _newDocumentName, value);
        }

        public bool AreTreatmentsNewPages
        {
            get => _areTreatmentsNewPages;
            set => Notifier.SetProperty(ref _areTreatmentsNewPages, value);
        }

        public bool AreTreatmentsNewRecords
        {
            get => _areTeratmentsNewRecords;
            set => Notifier.SetProperty(ref _areTeratmentsNewRecords, value);
        }

        public bool AreTreatmentsIgnored
        {
            get => _areTreatmentsIgnored;
            set => Notifier.SetProperty(ref _areTreatmentsIgnored, value);
        }

        public bool HasTreatments
        {
            get => _hasTreatments;
            set => Notifier.SetProperty(ref _hasTreatments, value);
        }
    }
}
