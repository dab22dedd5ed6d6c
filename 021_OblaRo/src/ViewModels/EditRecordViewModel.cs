/*
 * Edits one case record in a dialog: it loads the record's fields into bound properties, checks
 * them against the case repository when the user confirms, and writes the trimmed values back onto
 * the record. OnViewAppearing picks which of the ID, name and Bates number fields to show from the
 * record's runtime type, fills them in, then calls UpdateCaptions to set the title and
 * confirm-button text. ValidateYesResult runs the base checks, opens a read context, lets
 * ValidateIdName set the flags that IsValid combines, then finds and confirms conflicts and warns
 * about an incomplete timeline entry. OnYesResult then copies the values onto the record by type.
 * Record, DisallowedNames, DisallowedIds, IsNameRequired and IsNameConflictAllowed are read by
 * these steps, so callers set them before the dialog appears.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using Autofac;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, Contract = typeof(IEditRecordViewModel))]
    public class EditRecordViewModel : CaseScopedDialogViewModel, IEditRecordViewModel
    {
        #region Fields
        private string? _id;
        private string? _name;
        private string? _batesNumber;
        /// <summary>
        /// Filled by ValidateIdName from the repository check, and distinct from the
        /// HasConflictWith flags, which come from RecordEditValidator.FindConflicts.
        /// </summary>
        private string? _idInConflict;
        private string? _nameInConflict;
        private bool _hasInvalidId;
        private bool _hasInvalidIdAndDeposition;
        private bool _hasInvalidName;
        private bool _isIdVisible;
        private bool _isNameVisible;
        private bool _isBatesNumberVisible;
        private string? _prompt;
        private bool _hasConflictWithName;
        private bool _hasConflictWithID;
        private bool _hasConflictWithBatesNumber;
        private bool _isNonDepositionTranscript;
        private string? _transcriptName;
        private string? _transcriptDateText;
        private string? _transcriptDatePreview;
        private string? _deponentFirstName;
        private string? _deponentLastName;
        private DateTime? _transcriptDate;
        private string? _timelineTitle;
        private string? _timelineDescription;
        private Color? _timelineColor;
        private Option<TimelineItemStyle>? _selectedTimelineStyle;
        private string? _timelineDateText;
        private string? _timelineDatePreview;
        private DateTime? _timelineDate;
        /// <summary>
        /// Starts true, so a duplicate name does not make IsValid false unless a caller turns this
        /// off.
        /// </summary>
        private bool _isNameConflictAllowed = true;
        private bool _isValidating;
        #endregion

        public EditRecordViewModel(
            ICaseContext caseContext,
            IViewModelContext viewModelContext) :
            base(caseContext, viewModelContext)
        {
            // Placeholder title; OnViewAppearing calls UpdateCaptions, which replaces it for most
            // record types.
            DisplayName = "Edit Record";
            // TimelineStyles is already built by its initializer here, and OnViewAppearing falls
            // back to the first of these options, Rounded, when a scene's style matches none of
            // them.
            TimelineStyles.SetItems(new[]
            {
                Option.Create("Rounded", TimelineItemStyle.Rounded),
                Option.Create("Squared", TimelineItemStyle.Squared),
            });
        }

        #region Protected Methods
        /// <summary>
        /// Chooses the title and confirm-button text from whether the record is phantom, which
        /// fields are visible and the record's type, so it must run after OnViewAppearing has set
        /// the visibility flags.
        /// </summary>
        protected void UpdateCaptions()
        {
            // A null Record counts as not phantom and falls through to the edit captions.
            if (Record?.IsPhantom ?? false)
            {
                // Phantom records are treated as new ones, so the titles say "Add" (except
                // depositions); a phantom record of any other type keeps its previous DisplayName.
                switch (Record)
                {
                    case Deposition:
                        DisplayName = "Edit Transcript ID";
                        break;
                    case TimelineScript:
                        DisplayName = "Add Timeline";
                        break;
                    case IMediaRecord mediaRecord:
                        DisplayName = "Add " + mediaRecord.MediaType.GetLabel();
                        break;
                    case Notebook:
                        DisplayName = "Add Notebook";
                        break;
                }

                YesOkCaption = "OK";

                return;
            }
            YesOkCaption = "Save Changes";

            // Visible name fields take precedence over the record type. For example, an IL1Media
            // record shows both ID and name, so its title is "Edit Name and ID", and an IL2Media
            // record gets "Edit Name and Bates Number".
            if (IsNameVisible)
            {
                if (IsBatesNumberVisible)
                {
                    DisplayName = "Edit Name and Bates Number";
                }
                else if (IsIdVisible)
                {
                    DisplayName = "Edit Name and ID";
                }
                else
                {
                    DisplayName = "Rename";
                }

                return;
            }
            // Reached only when the name field is hidden; OnViewAppearing hides it for timeline
            // scenes and depositions.
            switch (Record)
            {
                case TimelineScene:
                    DisplayName = "Edit Timeline Info";
                    return;

                case Deposition:
                    DisplayName = "Edit Transcript ID";
                    return;

                case IMediaRecord mediaRecord:
                    DisplayName = "Edit " + mediaRecord.MediaType.GetLabel();
                    return;

                case Notebook:
                    DisplayName = "Edit Notebook";
                    return;

                // A null record keeps whatever DisplayName was last set, instead of falling
                // through to the generic title below.
                case null:
                    return;
            }

            DisplayName = "Edit Record";
        }

        /// <summary>
        /// Returns true only when every check passes and the user accepts any conflict or
        /// missing-info prompt; a false result stops the save.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            try
            {
                // The finally block clears the flag on every exit path, including early returns
                // and exceptions.
                IsValidating = true;
                if (!await base.ValidateYesResult())
                {
                    return false;
                }

                // Conflict flags from an earlier attempt are cleared first, so a failed base check
                // does not leave stale conflicts on screen.
                HasConflictWithName = false;
                HasConflictWithID = false;
                // With no record there is nothing to check against the repository, so the dialog
                // is accepted without opening a read context.
                if (Record is not { } record)
                {
                    return true;
                }
                using IRepositoryReadContext repo = await CaseContext.Repository.OpenRead();
                // The read context from the using declaration stays open until the try block ends,
                // through the conflict confirmation and the timeline warning dialog.
                if (!await ValidateIdName(repo))
                {
                    return false;
                }

                // Hidden fields are passed as null, so only the values the user could edit are
                // checked for conflicts.
                RecordEditConflicts conflicts = await RecordEditValidator.FindConflicts(
                    repo,
                    record,
                    IsNameVisible ? Name : null,
                    IsBatesNumberVisible ? BatesNumber : null);

                HasConflictWithName = conflicts.ConflictsWithName;
                HasConflictWithID = conflicts.ConflictsWithId;
                HasConflictWithBatesNumber = conflicts.ConflictsWithBatesNumber;

                // The user may accept the conflicts found here; declining stops the save.
                if (!await RecordEditValidator.ConfirmConflicts(this.ViewModelContext.NavigationService, conflicts))
                {
                    return false;
                }

                // A timeline scene may be saved without a date or title, but only after the user
                // confirms the warning.
                if (IsTimelineScene && (!TimelineDate.HasValue || string.IsNullOrWhiteSpace(TimelineTitle)))
                {
                    IMessageBoxViewModel dialog =
                        this.ViewModelContext.NavigationService.CreateMessageDialog();
                    dialog.Configure(
                        "The title and/or date are empty. " +
                        "These must both be set in order for this to appear on the timeline view when it's presented." +
                        "Do you want to continue saving your changes?",
                        "Missing Timeline Info",
                        "Yes, Save Changes",
                        "No, Go Back"
                    );
                    dialog.ButtonOrder = MessageBoxButtonOrder.NoYes;

                    dialog.Icon = MessageBoxIcon.Warning;
                    // Any result other than Yes, including closing the box, counts as declining
                    // and sends the user back to the form.
                    if (await dialog.ShowDialog() != DialogResult.Yes)
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                IsValidating = false;
            }
        }

        /// <summary>
        /// Copies the form values onto Record by its runtime type, then lets the base class finish
        /// the result.
        /// </summary>
        protected override Task OnYesResult()
        {
            // ID, name and Bates number are trimmed before they are stored; the transcript name,
            // deponent names and timeline title are stored as entered.
            string? id = Id?.Trim();
            string? name = Name?.Trim();
            string? batesNumber = BatesNumber?.Trim();


            // Branch order matters: a record that matches more than one pattern takes the first,
            // and the final case catches any other non-null record, which gets only its name.
            switch (Record)
            {
                case TimelineScene scene:
                    TimelineSceneAttributes attrs = scene.GetAttributes();
                    // No date clears the range to Empty; a date becomes a range built from that
                    // single value.
                    attrs.DateRange = TimelineDate == null ? DateTimeRange.Empty : new DateTimeRange(TimelineDate.Value);
                    // An unselected style or color keeps the scene's current value, while a null
                    // title is stored as an empty string.
                    attrs.Style = SelectedTimelineStyle?.Value ?? attrs.Style;
                    attrs.Color = TimelineColor ?? attrs.Color;
                    attrs.Title = TimelineTitle ?? string.Empty;
                    attrs.Description = TimelineDescription;
                    break;
                case Deposition deposition:
                    deposition.Id = id;
                    // The non-deposition flag decides the deponent's source: the single transcript
                    // name, or the first and last names joined by TranscriptToolkit.
                    deposition.GetAttributes().IsNonDepoTranscript = IsNonDepositionTranscript;
                    if (deposition.Transcript is { } transcript)
                    {
                        if (IsNonDepositionTranscript)
                        {
                            transcript.Deponent = TranscriptName;
                        }
                        else
                        {
                            transcript.Deponent = TranscriptToolkit.JoinName(
                                DeponentFirstName,
                                DeponentLastName, true);
                        }

                        // The date is written even when null, which clears the transcript's date.
                        transcript.Date = TranscriptDate;
                    }
                    break;
                // IL1Media records carry an ID and a name; IL2Media records carry a Bates number
                // and a name instead.
                case IL1Media lvl1Media:
                    lvl1Media.Id = id;
                    lvl1Media.Name = name;
                    break;
                case IL2Media lvl2Media:
                    lvl2Media.BatesNumber = batesNumber;
                    lvl2Media.Name = name;
                    break;
                case { } baseRecord:
                    baseRecord.Name = name;
                    break;
            }
            return base.OnYesResult();
        }

        /// <summary>
        /// Sets the ID and name error flags from repository checks and deposition rules, then
        /// returns IsValid, which combines them.
        /// </summary>
        protected async Task<bool> ValidateIdName(IRepositoryReadContext repo)
        {
            if (IsIdVisible)
            {
                RecordIdValidation validation = await RecordEditValidator.ValidateId(
                    repo,
                    Record,
                    Id,
                    DisallowedIds);
                // Depositions never set HasInvalidId; their ID rule is kept in
                // HasInvalidIdAndDeposition below.
                HasInvalidId = !IsDeposition && (validation.IsEmpty || validation.IsInvalidFormat);
                IdInConflict = validation.IdInConflict;
            }

            if (IsNameVisible)
            {
                // The conflict check is strict only when name conflicts are not allowed;
                // NameInConflict is updated either way.
                RecordNameValidation nameValidation = await RecordEditValidator.ValidateName(
                    repo,
                    Record,
                    Name,
                    !IsNameConflictAllowed,
                    DisallowedNames);
                NameInConflict = nameValidation.NameInConflict;
                // When a name is not required, HasInvalidName is left as it was here, and for
                // depositions it is set below.
                if (IsNameRequired)
                {
                    HasInvalidName = nameValidation.IsEmpty;
                }
            }

            if (IsDeposition)
            {
                HasInvalidIdAndDeposition = string.IsNullOrWhiteSpace(Id );
                // && binds tighter than ||, so this reads as (non-deposition and blank transcript
                // name) or (deposition transcript and both first and last names blank); either
                // name alone is enough for a deposition transcript.
                if (IsNonDepositionTranscript && string.IsNullOrWhiteSpace(TranscriptName) ||
                    IsDepositionTranscript && string.IsNullOrWhiteSpace(DeponentFirstName) && string.IsNullOrWhiteSpace(DeponentLastName))
                {
                    HasInvalidName = true;
                }
                else
                {
                    HasInvalidName = false;
                }
            }
            // For example, with IsNameConflictAllowed true and NameInConflict set, IsValid can
            // still be true; an ID conflict always makes it false.
            return IsValid;
        }

        /// <summary>
        /// Loads the record's current values into the form and sets which fields are visible before
        /// the captions are computed.
        /// </summary>
        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();

            // Visibility is reset to name-only first, so flags from an earlier record do not carry
            // into the switch below.
            IsIdVisible = false;
            IsNameVisible = true;
            IsBatesNumberVisible = false;
            IdInConflict = null;

            switch (Record)
            {
                case TimelineScene scene:
                    IsNameVisible = false;
                    ITimelineSceneInfo attrs = scene.GetTimelineInfo();
                    // An invalid range leaves TimelineDate unchanged, and its begin value is the
                    // only date shown.
                    if (attrs.DateRange.IsValid)
                    {
                        TimelineDate = attrs.DateRange.Begin;
                    }
                    // Matches the scene's style against the options; s?.Value guards against null
                    // entries.
                    Option<TimelineItemStyle>? s = TimelineStyles.FirstOrDefault(s => s?.Value == attrs.Style);
                    s ??= TimelineStyles.FirstOrDefault();
                    
                    SelectedTimelineStyle = s;

                    TimelineColor = attrs.Color;
                    TimelineTitle = attrs.Title;
                    TimelineDescription = attrs.Description;

                    break;
                case Deposition deposition:
                    IsIdVisible = true;
                    IsNameVisible = false;
                    Id = deposition.Id?.Trim();

                    // A missing attributes object counts as a deposition transcript.
                    if (deposition.Attributes?.IsNonDepoTranscript ?? false)
                    {
                        IsNonDepositionTranscript = true;
                        TranscriptName = deposition.Transcript?.Deponent;
                    }
                    else
                    {
                        // The deponent string is split into two parts, and the first two elements
                        // are used as first and last name.
                        string[] name = TranscriptToolkit.SplitToFirstLastName(deposition.Transcript?.Deponent, true);
                        DeponentFirstName = name[0];
                        DeponentLastName = name[1];
                    }

                    // Setting the text goes through its setter, which parses it back into
                    // TranscriptDate and updates the preview.
                    TranscriptDateText = deposition.Transcript?.Date.ToTranscriptDateTimeString();

                    break;
                case IL1Media mediaRecord:
                    IsIdVisible = true;
                    Id = mediaRecord.Id?.Trim();
                    Name = mediaRecord.Name?.Trim();
                    break;
                case IL2Media mediaRecord:
                    IsBatesNumberVisible = true;
                    BatesNumber = mediaRecord.BatesNumber?.Trim();
                    Name = mediaRecord.Name?.Trim();
                    break;
                case { } generalRecord:
                    Name = generalRecord.Name?.Trim();
                    break;
            }

            // Runs last because the captions depend on the visibility flags and record type set
            // above.
            UpdateCaptions();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Plain auto-property without change notification; the form reads it only in
        /// OnViewAppearing and the validation and save steps.
        /// </summary>
        public ICaseRecord? Record
        {
            get; set;
        }

        public string? Prompt
        {
            get => _prompt;
            set
            {
                // When SetProperty returns false, the dependent notifications below are skipped.
                if (!Notifier.SetProperty(ref _prompt, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasPrompt));
                OnPropertyChanged(nameof(Prompt));
            }
        }

        public bool HasPrompt => !String.IsNullOrWhiteSpace(Prompt);

        /// <summary>
        /// Each visibility setter also notifies IsIdNameOrBatesVisible, which is derived from all
        /// three flags.
        /// </summary>
        public bool IsIdVisible
        {
            get => _isIdVisible;
            set
            {
                if (!Notifier.SetProperty(ref _isIdVisible, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsIdNameOrBatesVisible));
                OnPropertyChanged(nameof(IsIdVisible));
            }
        }

        public bool IsNameVisible
        {
            get => _isNameVisible;
            set
            {
                if (!Notifier.SetProperty(ref _isNameVisible, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsIdNameOrBatesVisible));
                OnPropertyChanged(nameof(IsNameVisible));
            }
        }

        public bool IsBatesNumberVisible
        {
            get => _isBatesNumberVisible;
            set
            {
                if (!Notifier.SetProperty(ref _isBatesNumberVisible, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsIdNameOrBatesVisible));
                OnPropertyChanged(nameof(IsBatesNumberVisible));
            }
        }

        /// <summary>
        /// Setting this also notifies HasIdConflict and IsValid, which are derived from it.
        /// </summary>
        public string? IdInConflict
        {
            get => _idInConflict;
            set
            {
                if (!Notifier.SetProperty(ref _idInConflict, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasIdConflict));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(IdInConflict));
            }
        }

        public string? NameInConflict
        {
            get => _nameInConflict;
            set
            {
                if (!Notifier.SetProperty(ref _nameInConflict, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasNameConflict));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(NameInConflict));
            }
        }

        /// <summary>
        /// Combines the flags that ValidateIdName sets; a name conflict counts only when
        /// IsNameConflictAllowed is false.
        /// </summary>
        public bool IsValid => !HasIdConflict && (IsNameConflictAllowed || !HasNameConflict) && !HasInvalidId && !HasInvalidIdAndDeposition && !HasInvalidName;

        public bool IsValidating
        {
            get => _isValidating;
            set => Notifier.SetProperty(ref _isValidating, value);
        }

        /// <summary>
        /// Whitespace-only conflict values count as no conflict.
        /// </summary>
        public bool HasIdConflict => !String.IsNullOrWhiteSpace(IdInConflict);

        public bool HasNameConflict => !String.IsNullOrWhiteSpace(NameInConflict);

        /// <summary>
        /// Set from RecordEditValidator.FindConflicts in ValidateYesResult.
        /// </summary>
        public bool HasConflictWithName
        {
            get => _hasConflictWithName;
            set => Notifier.SetProperty(ref _hasConflictWithName, value);
        }

        public bool HasConflictWithID
        {
            get => _hasConflictWithID;
            set => Notifier.SetProperty(ref _hasConflictWithID, value);
        }
        public bool HasConflictWithBatesNumber
        {
            get => _hasConflictWithBatesNumber;
            set => Notifier.SetProperty(ref _hasConflictWithBatesNumber, value);
        }

        /// <summary>
        /// Each error setter notifies IsValid, so bindings on it refresh when any flag changes.
        /// </summary>
        public bool HasInvalidId
        {
            get => _hasInvalidId;
            set
            {
                if (!Notifier.SetProperty(ref _hasInvalidId, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(HasInvalidId));
            }
        }

        public bool HasInvalidIdAndDeposition
        {
            get => _hasInvalidIdAndDeposition;
            set
            {
                if (!Notifier.SetProperty(ref _hasInvalidIdAndDeposition, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(HasInvalidIdAndDeposition));
            }
        }

        public bool HasInvalidName
        {
            get => _hasInvalidName;
            set
            {
                if (!Notifier.SetProperty(ref _hasInvalidName, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(HasInvalidName));
            }
        }
        public string? Id
        {
            get => _id;
            set
            {
                if (!Notifier.SetProperty(ref _id, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(Id));
            }
        }

        public string? Name
        {
            get => _name;
            set
            {
                if (!Notifier.SetProperty(ref _name, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(Name));
            }
        }

        public string? BatesNumber
        {
            get => _batesNumber;
            set
            {
                if (!Notifier.SetProperty(ref _batesNumber, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(BatesNumber));
            }
        }

        public bool IsIdNameOrBatesVisible => IsIdVisible || IsNameVisible || IsBatesNumberVisible;

        public bool IsNameConflictAllowed
        {
            get => _isNameConflictAllowed;
            set
            {
                if (!Notifier.SetProperty(ref _isNameConflictAllowed, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsNameConflictAllowed));
            }
        }

        public bool IsDeposition => Record is Deposition;

        /// <summary>
        /// Also notifies IsDepositionTranscript, which is derived from this flag and the record
        /// type.
        /// </summary>
        public bool IsNonDepositionTranscript
        {
            get => _isNonDepositionTranscript;
            set
            {
                if (!Notifier.SetProperty(ref _isNonDepositionTranscript, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsDepositionTranscript));
                OnPropertyChanged(nameof(IsNonDepositionTranscript));
            }
        }

        public string? DeponentFirstName
        {
            get => _deponentFirstName;
            set => Notifier.SetProperty(ref _deponentFirstName, value);
        }

        public string? DeponentLastName
        {
            get => _deponentLastName;
            set => Notifier.SetProperty(ref _deponentLastName, value);
        }

        /// <summary>
        /// The text is parsed on every change; text that does not parse clears TranscriptDate, so
        /// its preview becomes "No date".
        /// </summary>
        public string? TranscriptDateText
        {
            get => _transcriptDateText;
            set
            {
                if (!Notifier.SetProperty(ref _transcriptDateText, value, true))
                {
                    return;
                }
                if (TranscriptToolkit.TryParseTranscriptDate(value, out DateTime date))
                {
                    TranscriptDate = date;
                }
                else
                {
                    TranscriptDate = null;
                }
                OnPropertyChanged(nameof(TranscriptDateText));
            }
        }

        public string? TranscriptDatePreview
        {
            get => _transcriptDatePreview;
            set => Notifier.SetProperty(ref _transcriptDatePreview, value);
        }

        /// <summary>
        /// The date writes its short form into the text only when the text is blank, so text the
        /// user is typing is not reformatted; the preview always uses the form with the time.
        /// </summary>
        public DateTime? TranscriptDate
        {
            get => _transcriptDate;
            set
            {
                if (!Notifier.SetProperty(ref _transcriptDate, value, true))
                {
                    return;
                }
                if (value.HasValue)
                {
                    if (String.IsNullOrWhiteSpace(TranscriptDateText))
                    {
                        TranscriptDateText = value.ToTranscriptDateTimeString();
                    }
                    TranscriptDatePreview = value.ToTranscriptDateTimeString(showTime: true);
                }
                else
                {
                    TranscriptDatePreview = "No date";
                }

                OnPropertyChanged(nameof(TranscriptDate));
            }
        }

        public string? TranscriptName
        {
            get => _transcriptName;
            set => Notifier.SetProperty(ref _transcriptName, value);
        }

        /// <summary>
        /// False for any record that is not a Deposition, whatever the non-deposition flag says.
        /// </summary>
        public bool IsDepositionTranscript => IsDeposition && !IsNonDepositionTranscript;

        public bool IsTimelineScene => Record is TimelineScene;

        public string? TimelineTitle
        {
            get => _timelineTitle;
            set => Notifier.SetProperty(ref _timelineTitle, value);
        }

        public string? TimelineDescription
        {
            get => _timelineDescription;
            set
            {
                if (!Notifier.SetProperty(ref _timelineDescription, value, true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasTimelineDescription));
                OnPropertyChanged(nameof(TimelineDescription));
            }
        }
        public bool HasTimelineDescription => !String.IsNullOrWhiteSpace(TimelineDescription);

        public Color? TimelineColor
        {
            get => _timelineColor;
            set => Notifier.SetProperty(ref _timelineColor, value);
        }

        public Option<TimelineItemStyle>? SelectedTimelineStyle
        {
            get => _selectedTimelineStyle;
            set => Notifier.SetProperty(ref _selectedTimelineStyle, value);
        }

        /// <summary>
        /// Uses the transcript date parser, so timeline dates are read in the same format as
        /// transcript dates.
        /// </summary>
        public string? TimelineDateText
        {
            get => _timelineDateText;
            set
            {
                if (!Notifier.SetProperty(ref _timelineDateText, value, true))
                {
                    return;
                }
                if (TranscriptToolkit.TryParseTranscriptDate(value, out DateTime date))
                {
                    TimelineDate = date;
                }
                else
                {
                    TimelineDate = null;
                }
                OnPropertyChanged(nameof(TimelineDateText));
            }
        }

        public string? TimelineDatePreview
        {
            get => _timelineDatePreview;
            set => Notifier.SetProperty(ref _timelineDatePreview, value);
        }

        /// <summary>
        /// Same text, preview and blank-text rule as TranscriptDate, here for the timeline scene's
        /// date.
        /// </summary>
        public DateTime? TimelineDate
        {
            get => _timelineDate;
            set
            {
                if (!Notifier.SetProperty(ref _timelineDate, value, true))
                {
                    return;
                }
                if (value.HasValue)
                {
                    if (String.IsNullOrWhiteSpace(TimelineDateText))
                    {
                        TimelineDateText = value.ToTranscriptDateTimeString();
                    }
                    TimelineDatePreview = value.ToTranscriptDateTimeString(showTime: true);
                }
                else
                {
                    TimelineDatePreview = "No date";
                }

                OnPropertyChanged(nameof(TimelineDate));
            }
        }
        #endregion

        /// <summary>
        /// Passed to the name check in ValidateIdName along with the record and the typed name.
        /// </summary>
        public IReadOnlyArray<string>? DisallowedNames { get; set; }

        public IReadOnlyArray<string>? DisallowedIds { get; set; }

        /// <summary>
        /// When false, ValidateIdName leaves HasInvalidName as it was for non-deposition records.
        /// </summary>
        public bool IsNameRequired { get; set; }

        /// <summary>
        /// Filled in the constructor; OnViewAppearing selects from these items.
        /// </summary>
        public Options<TimelineItemStyle> TimelineStyles
        {
            get;
        } = new Options<TimelineItemStyle>();
    }
}
