/*
 * Drives the publish-lock dialog. Given records to publish, it builds captions naming them and
 * their admittable containers, tracks which of four options the user has switched on, and closes
 * with a PublishLockDialogResult. Setting RecordsToPublish recomputes every caption through
 * OnRecordsChanged. When the view appears the ignore option is switched on, which enables Continue
 * at once. Each option setter updates ContinueCaption and re-raises CanContinue, so the button
 * text follows whichever option was last switched on.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using Humanizer;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Immutable answer of the dialog; the all-false value, which default also yields, counts as
    /// cancelled.
    /// </summary>
    public readonly struct PublishLockDialogResult
    {
        public PublishLockDialogResult(bool publish, bool admitPublished, bool admitParent, bool turnOffPublishLock)
        {
            Publish = publish;
            AdmitPublished = admitPublished;
            AdmitL1 = admitParent;
            TurnOffPublishLock = turnOffPublishLock;
        }

        /// <summary>
        /// Cancel passes default, so it is reported here as cancelled; a result from Continue
        /// always has Publish true and never is.
        /// </summary>
        public bool IsCancelled => !Publish && !AdmitPublished && !AdmitL1 && !TurnOffPublishLock;

        public bool Publish { get; }
        public bool AdmitPublished { get; }
        public bool AdmitL1 { get; }
        public bool TurnOffPublishLock { get; }
    }

    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IPublishLockDialogViewModel))]
    public class PublishLockDialogViewModel : DialogViewModelBase<PublishLockDialogResult>, IPublishLockDialogViewModel
    {
        private bool _markL2AsAdmitted;
        private bool _markL1AsAdmitted;
        private bool _turnOffPublishLock;
        private bool _ignorePublishLock;

        bool _canAdmitL2;

        /// <summary>
        /// Continue button captions; each option setter picks one of these when that option is
        /// switched on.
        /// </summary>
        private readonly string ContinueCaption_Publish = "Publish";
        private readonly string ContinueCaption_PublishAnyway = "Publish Anyway";
        private readonly string ContinueCaption_AdmitAndPublish = "Admit and Publish";
        private string _continueCaption;


        string _recordsCaption = string.Empty;
        string _admitL2Caption = string.Empty;
        string _admitL1Caption = string.Empty;
        string _admitL1ButtonCaption = string.Empty;
        IReadOnlyArray<IMediaRecord> _recordsToPublish = ReadOnlyArray<IMediaRecord>.Empty;

        // construction -------------------------------
        public PublishLockDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "Publish Lock";
            _continueCaption = ContinueCaption_Publish;
        }

        /// <summary>
        /// default(PublishLockDialogResult) has all four flags false, which IsCancelled reports as
        /// a cancellation.
        /// </summary>
        public Task Cancel() => TryClose(default);

        // send the result back to the caller
        public Task Continue()
        {
            // Passes the admit and lock flags as the user left them; IgnorePublishLock has no
            // field in the result, so choosing only it yields a publish with nothing admitted.
            var result = new PublishLockDialogResult(
                publish: true,
                admitPublished: MarkL2AsAdmitted,
                admitParent: MarkL1AsAdmitted,
                turnOffPublishLock: TurnOffPublishLock
            );
            return TryClose(result);
        }

        /// <summary>
        /// Admits the L1 container and publishes, whatever state the option flags are in.
        /// </summary>
        public Task AdmitL1AndContinue()
        {
            var result = new PublishLockDialogResult(
                publish: true,
                admitPublished: false,
                admitParent: true,
                turnOffPublishLock: false
            );
            return TryClose(result);
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            // Makes CanContinue true and sets the caption to 'Publish Anyway' before the user
            // touches anything.
            IgnorePublishLock = true;
        }

        private void OnRecordsChanged()
        {
            // Each record is cast to ICaseRecord and replaced by its attachment found recursively,
            // or by itself; a record not implementing ICaseRecord throws InvalidCastException
            // here.
            var recordsToPublish = RecordsToPublish
            .Select(r => (IMediaRecord)((ICaseRecord)r).GetAttachmentOrSelf(recursive: true))
            .ToReadOnly();

            var records = recordsToPublish;

            // With no records the captions are cleared and L2 admission disabled;
            // AdmitL1ButtonCaption keeps whatever it held.
            if (records.Count == 0)
            {
                RecordsCaption = "none.";
                AdmitL2Caption = string.Empty;
                AdmitL1Caption = string.Empty;
                CanAdmitL2 = false;
                return;
            }

            // Duplicate barcodes are shown once, joined with line breaks.
            RecordsCaption = records.Select(r => r.Barcode).Distinct().Join(Str.Nl, 5);

            // Collects the admittable L1 relations of every record and collapses equivalent
            // duplicates, so two pages of one box yield that box once.
            var allPublishableL1ds = records
            .SelectMany(r => ((IHierarchic)r).FindRelations<IL1Media>(
                predicate: l1 => l1 is IAdmittableRecord
            ))
            .DistinctByEquivalence()
            .ToReadOnly();

            var l1Types = allPublishableL1ds.Select(r => r.MediaType).Distinct().ToList();

            // With several L1s the caption is 'all of ' plus their joined barcodes; the button
            // reads, for two of one type labelled Box, '2 Boxes', and 'N Exhibits' when types are
            // mixed.
            if (allPublishableL1ds.Count > 1)
            {
                var l1Barcodes = allPublishableL1ds.Select(r => r.Barcode).Join(", ", " and ", 5);
                AdmitL1Caption = $"all of {l1Barcodes}";
                var typesCaption = l1Types.Count > 1 ? "Exhibits" : l1Types[0].GetLabel().Pluralize();
                AdmitL1ButtonCaption = $"{allPublishableL1ds.Count} {typesCaption}";
            }
            else
            {
                // Reached with one L1 or none; it reads element 0 of both lists, so it relies on
                // at least one admittable L1. For label Box and barcode B1 this gives 'all of box
                // B1' and 'Full Box'.
                var l1Type = l1Types[0].GetLabel();
                var l1Barcode = allPublishableL1ds[0].Barcode;
                AdmitL1Caption = $"all of {l1Type.ToLower()} {l1Barcode}";
                AdmitL1ButtonCaption = $"Full {l1Type}";
            }

            // Admittable L2 of each record that is not yet admitted; OfType drops results that are
            // not IL2Media, and equivalent duplicates collapse to one.
            var allPublishableL2ds = records
            .Select(r => r.FindAdmittable())
            .OfType<IL2Media>()
            .Where(l2 => l2 != null && !l2.IsAdmitted)
            .DistinctByEquivalence()
            .ToReadOnly();

            // Enables the L2 option only when something remains to admit.
            CanAdmitL2 = allPublishableL2ds.Count > 0;

            var l2Types = allPublishableL2ds.Select(r => r.MediaType).Distinct().ToList();

            // Captions are chosen in order: mixed types, then several of one type, then at most
            // one item.
            if (l2Types.Count > 1)
            {
                AdmitL2Caption = "these exhibits";
                return;
            }

            if (allPublishableL2ds.Count > 1)
            {
                // Three items labelled Page yield 'these pages'.
                AdmitL2Caption = $"these {l2Types[0].GetLabel().ToLower().Pluralize()}";
                return;
            }

            {
                // With every page or segment admitted (or none among the records) both lists are empty.
                var l2Type = l2Types.Select(t => t.GetLabel().ToLower()).FirstOrDefault();
                var l2Barcode = allPublishableL2ds.FirstOrDefault()?.Barcode;

                // With nothing to admit l2Type is null as well, so the caption becomes empty.
                if (CanAdmitL2 == false)
                {
                    AdmitL2Caption = l2Type ?? string.Empty;
                    return;
                }

                // One item, for instance label Page and barcode P7, gives 'page P7'.
                AdmitL2Caption = $"{l2Type} {l2Barcode}";
            }
        }

        public string RecordsCaption { get => _recordsCaption; set => Notifier.SetProperty(ref _recordsCaption, value); }
        public string AdmitL2Caption { get => _admitL2Caption; set => Notifier.SetProperty(ref _admitL2Caption, value); }
        public string AdmitL1Caption { get => _admitL1Caption; set => Notifier.SetProperty(ref _admitL1Caption, value); }
        public string AdmitL1ButtonCaption { get => _admitL1ButtonCaption; set => Notifier.SetProperty(ref _admitL1ButtonCaption, value); }
        /// <summary>
        /// Computed from the four flags, so each flag setter raises this name's change notification
        /// itself.
        /// </summary>
        public bool CanContinue => MarkL2AsAdmitted || MarkL1AsAdmitted || TurnOffPublishLock || IgnorePublishLock;
        public string ContinueCaption { get => _continueCaption; set => Notifier.SetProperty(ref _continueCaption, value); }
        public bool CanAdmitL2 { get => _canAdmitL2; set => Notifier.SetProperty(ref _canAdmitL2, value); }

        public IReadOnlyArray<IMediaRecord> RecordsToPublish
        {
            get => _recordsToPublish;
            set
            {
                // When SetProperty reports no change, the captions are not recomputed.
                if (!Notifier.SetProperty(ref _recordsToPublish, value))
                    return;

                OnRecordsChanged();
                OnPropertyChanged();
            }
        }

        public bool MarkL2AsAdmitted
        {
            get => _markL2AsAdmitted;
            set
            {
                if (!Notifier.SetProperty(ref _markL2AsAdmitted, value))
                    return;

                // Switching off leaves ContinueCaption as it was, so it keeps the caption of the
                // last option switched on.
                if (value == true)
                {
                    ContinueCaption = ContinueCaption_AdmitAndPublish;
                }

                OnPropertyChanged(nameof(CanContinue));
                OnPropertyChanged();
            }
        }
        public bool MarkL1AsAdmitted
        {
            get => _markL1AsAdmitted;
            set
            {
                if (!Notifier.SetProperty(ref _markL1AsAdmitted, value))
                    return;

                // Uses the same caption as the L2 option.
                if (value == true)
                {
                    ContinueCaption = ContinueCaption_AdmitAndPublish;
                }

                OnPropertyChanged(nameof(CanContinue));
                OnPropertyChanged();
            }
        }
        public bool TurnOffPublishLock
        {
            get => _turnOffPublishLock;
            set
            {
                if (!Notifier.SetProperty(ref _turnOffPublishLock, value))
                    return;

                // Turning the lock off publishes without admitting, hence the plain caption.
                if (value == true)
                {
                    ContinueCaption = ContinueCaption_Publish;
                }

                OnPropertyChanged(nameof(CanContinue));
                OnPropertyChanged();
            }
        }
        public bool IgnorePublishLock
        {
            get => _ignorePublishLock;
            set
            {
                if (!Notifier.SetProperty(ref _ignorePublishLock, value))
                    return;

                // Switched on by OnViewAppeared, so this is the caption shown first.
                if (value == true)
                {
                    ContinueCaption = ContinueCaption_PublishAnyway;
                }

                OnPropertyChanged(nameof(CanContinue));
                OnPropertyChanged();
            }
        }
    }
}
