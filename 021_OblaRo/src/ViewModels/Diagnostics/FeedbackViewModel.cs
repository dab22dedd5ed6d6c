/*
 * Collects a user's feedback in a dialog, checks it on confirmation, then packages it with
 * optional license, system, error and log data and hands it to the diagnostics service. The bound
 * properties hold the form state. OnViewAppearing sets the initial include options.
 * ValidateYesResult blocks submission until there is content and, when follow-up is asked for, a
 * plausible email. OnYesResult builds the Feedback through CreateFeedback and shows a
 * confirmation, and PreviewFeedback builds the same Feedback for a preview window. The log archive
 * is built on first need and cached until IncludeLogFiles changes, so validation, preview and
 * submit share one archive.
 */
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using System.Collections.Immutable;
using System.Net.Mail;

namespace OblaRo.ViewModels.Diagnostics;

using FB = FeedbackKind;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IFeedbackViewModel))]
public class FeedbackViewModel : DialogViewModelBase, IFeedbackViewModel
{
    private readonly IAppDiagnostics _diag;
    private readonly ILicenseKeyProvider _licenseProvider;
    private readonly IInstanceIdProvider _idProvider;
    private readonly Func<IFeedbackPreviewViewModel> _previewViewModelFactory;
    private readonly ISystemInfo _systemInfo;
    private readonly ILogArchiveBuilder _logArchiveBuilder;
    /// <summary>
    /// Captured once at construction; its AppName and Version go into the metadata block of every
    /// feedback built by this instance.
    /// </summary>
    private readonly AppDiagnosticsContext _context;
    private FeedbackType _selectedFeedbackType;
    private bool _requestFollowUp = false;
    private bool _includeLicenseId = false;
    private bool _includeSystemReport = false;
    private bool _includeLogFiles = false;
    /// <summary>
    /// Cached build result; it can be null both before a build and after a build that found
    /// nothing, which is why _isLogArchiveBuilt is tracked separately.
    /// </summary>
    private LogArchive? _logArchive;
    private bool _isLogArchiveBuilt;
    /// <summary>
    /// Empty by default, so HasException stays false until a caller supplies exceptions.
    /// </summary>
    private ImmutableArray<Exception> _exceptions = ImmutableArray<Exception>.Empty;
    private string _feedbackDetail = string.Empty;
    private string? _email = string.Empty;
    private bool _canChangeFeedbackType = true;
    private bool _canIncludeLicenseId = true;

    public FeedbackViewModel(
        Func<IFeedbackPreviewViewModel> previewViewModelFactory,
        IAppDiagnostics diag,
        ILicenseKeyProvider licenseProvider,
        IInstanceIdProvider idProvider,
        ISystemInfo systemInfo,
        ILogArchiveBuilder logArchiveBuilder,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _diag = diag;
        _licenseProvider = licenseProvider;
        _idProvider = idProvider;
        _previewViewModelFactory = previewViewModelFactory;
        _systemInfo = systemInfo;
        _logArchiveBuilder = logArchiveBuilder;
        _context = AppDiagnosticsContext.Create();
        DisplayName = "Send Feedback";
        YesOkCaption = "Submit Feedback";
        FeedbackTypes = [
            new FeedbackType(FB.BugReport, "Report a bug"),
            new FeedbackType(FB.FeatureRequest, "Suggest a feature"),
            new FeedbackType(FB.General, "General feedback")
        ];
        // Starts on the first entry, the bug report, so IsBugReport is true for a new dialog.
        _selectedFeedbackType = FeedbackTypes[0];
    }

    #region Commands

    public async Task PreviewFeedback()
    {
        var vm = _previewViewModelFactory(); // is a transient window, so not reused
        // Builds the feedback the same way submit does, including any log archive, so the preview
        // shows what would be sent at this moment.
        vm.Feedback = await CreateFeedback();
        await vm.ShowDialog();
    }

    #endregion

    #region Base overrides

    /// <summary>
    /// Each time the view appears, both include options are overwritten. With no license key, the
    /// license option is turned off and locked. Otherwise it is turned on unless a caller has
    /// already set CanIncludeLicenseId to false. The system report is opted in every time.
    /// </summary>
    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        var hasLicense = !string.IsNullOrWhiteSpace(
            _licenseProvider.GetLicenseKey(false));

        if (!hasLicense)
        {
            CanIncludeLicenseId = false;
        }

        IncludeLicenseId = hasLicense && CanIncludeLicenseId;
        IncludeSystemReport = true;
    }

    /// <summary>
    /// Checks run in order: base rules, then content, then email. Each failure shows a warning and
    /// returns false without checking the rest.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult())
        {
            return false;
        }

        // For bug reports this may build the log archive, which is then reused when the feedback
        // is created.
        if (!await HasContent())
        {
            var config = MessageBox.Warning();
            config.Title = "Send Feedback";
            config.Message = GetMissingContentMessage();
            await NavigationService.ShowMessageDialog(config);
            return false;
        }

        // The email is checked only when follow-up is in effect, which already requires a
        // non-blank Email, so a blank address never reaches this warning.
        if (IsFollowUpRequested && !IsPlausibleEmail(Email))
        {
            var config = MessageBox.Warning();
            config.Title = "Send Feedback";
            config.Message =
                "The email address doesn't look right." + Str.Nl2 +
                "Enter a valid email address so the OblaRo Support team can follow up with you, or uncheck 'Request follow-up email from OblaRo Support'.";
            await NavigationService.ShowMessageDialog(config);
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when there is something about the feedback for support to look at,
    /// i.e. feedback text, an error or crash report, or (for bug reports with log
    /// files included) an actual set of recent log files.
    /// </summary>
    private async Task<bool> HasContent()
    {
        if (HasFeedbackDetail || HasException)
        {
            return true;
        }

        // Only bug reports count logs as content. GetLogArchive returns null when IncludeLogFiles
        // is off or the builder produced nothing.
        if (IsBugReport && await GetLogArchive() is not null)
        {
            return true;
        }

        return false;
    }

    private string GetMissingContentMessage()
    {
        // For non-bug kinds, only missing text can bring the user here, so the message just asks
        // for a description.
        if (!IsBugReport)
        {
            var what = IsFeatureRequest ? "describe the feature you would like to see " : "enter your feedback ";
            return $"Please {what}so the OblaRo Support team has something to look into.";
        }

        // A bug report with logs checked reaches this point only when no archive could be built,
        // so the message says no log files were found rather than asking the user to check the
        // box.
        return IncludeLogFiles
            ? "No recent log files were found to include." + Str.Nl2 +
              "Please describe the issue so the OblaRo Support team has something to look into."
            : "Please describe the issue, or check 'Include recent log files', so the OblaRo Support team has something to look into.";
    }

    internal static bool IsPlausibleEmail(string? email)
    {
        var trimmed = email?.Trim();

        if (string.IsNullOrEmpty(trimmed))
        {
            return false;
        }

        // MailAddress accepts hosts without a dot, so also require the host
        // to look like a real, dotted domain.
        return MailAddress.TryCreate(trimmed, out var address) &&
               string.Equals(address.Address, trimmed, StringComparison.OrdinalIgnoreCase) &&
               address.Host.Contains('.') &&
               !address.Host.StartsWith('.') &&
               !address.Host.EndsWith('.');
    }

    /// <summary>
    /// Builds the feedback again rather than reusing a preview, so edits made after previewing are
    /// sent; the log archive is still the cached one.
    /// </summary>
    protected override async Task OnYesResult()
    {
        await base.OnYesResult();

        var feedback = await CreateFeedback();
        _diag.CaptureFeedback(feedback);

        ViewModelContext.AppMessenger.Notify("Feedback sent.");

        var feedbackCaption = HasException ? "error report" : "feedback";

        var feedbackId = feedback.Id;

        // Email is expected to be non-blank here, because the follow-up flag passed into the
        // feedback is IsFollowUpRequested, which requires HasEmail.
        var followUp = feedback.FollowUpRequested
            ? Str.Nl2 + "The support team will follow up by email at " +
              feedback.Email!.Trim() +
              " once they have looked into it, which could take a day or two."
            : string.Empty;

        // The confirmation runs on a thread-pool task that is not awaited, so this method returns
        // without waiting for the user. A fault in that task is passed to HandleFaulted with the
        // Interface aspect. feedbackId is captured so the copy link still works after the method
        // returns.
        _ = Task.Run(async () =>
            {
                var dialog = MessageBox.Create(
                    $"Your {feedbackCaption} has been sent to the OblaRo Support team." + followUp + Str.Nl2 +
                    $"Feedback ID: {feedbackId}" + Str.Nl2 +
                    "To reference this when contacting support, use the ID above.",
                    "Feedback Sent",
                    null,
                    null,
                    null,
                    MessageBoxIcon.Information,
                    default);
                dialog.Link = "Copy Feedback ID to clipboard";
                dialog.LinkAction = () =>
                    ViewModelContext.Clipboard.Set(feedbackId);
                await NavigationService.ShowMessageDialog(dialog);
            })
            .HandleFaulted(LogAspect.Interface);
    }

    /// <summary>
    /// The license key, installation ID and instance ID all depend on IncludeLicenseId. When it is
    /// off, each is empty and shows as '---' in the metadata. The title uses the detail cut to 56
    /// characters with a kind prefix, while the message holds the full detail followed by the
    /// metadata block.
    /// </summary>
    private async Task<Feedback> CreateFeedback()
    {
        var kind = SelectedFeedbackType.Kind;
        var licenseId = IncludeLicenseId
            ? _licenseProvider.GetLicenseKey(false) + " (solo)"
            : string.Empty;
        var installationId = IncludeLicenseId
            ? _licenseProvider.GetInstallationId() + " (solo)"
            : string.Empty;
        var instanceId = IncludeLicenseId
            ? _idProvider.GetInstanceId()
            : string.Empty;
        var id = FeedbackIdGenerator.Create(kind);
        // Example: a 100-character detail becomes its first 53 characters plus '...', 56
        // characters in all.
        var detail = GetFeedbackDetail(56);
        // Bug reports carrying exceptions get the '[err]' prefix and those without get '[bug]';
        // general feedback has no prefix.
        var titleDetail = kind switch
        {
            FeedbackKind.BugReport when HasException => "[err] " + detail,
            FeedbackKind.BugReport when !HasException => "[bug] " + detail,
            FeedbackKind.FeatureRequest => "[req] " + detail,
            FeedbackKind.General => detail,
            _ => detail
        };
        var email = HasEmail ? Email!.Trim() : string.Empty;
        var kindName = GetFeedbackKindName(kind);
        var archive = await GetLogArchive();
        // The with expression copies the archive under a name carrying the feedback ID, e.g.
        // 'logs-<id>.zip', and leaves the cached archive unchanged.
        archive = archive is not null
            ? archive with { FileName = $"logs-{id}.zip" }
            : null;
        // The raw string begins with an empty line, so the separator sits on its own line below
        // the user's text.
        var metadata =
            $"""

            ========================================

            {kindName} ({id})
            {_context.AppName} {_context.Version}

            Instance ID: {(string.IsNullOrEmpty(instanceId) ? "---" : instanceId)}
            License ID: {(string.IsNullOrEmpty(licenseId) ? "---" : licenseId)}
            Email: {(string.IsNullOrEmpty(email) ? "---" : email)}
            Follow-up requested: {(IsFollowUpRequested ? "Yes" : "No")}
            Logs included: {(archive is null ? "No" : "Yes")}
            """;
        var message = GetFeedbackDetail() + metadata;
        var feedback = new Feedback(
            id,
            titleDetail,
            message,
            email,
            IsFollowUpRequested,
            licenseId,
            installationId,
            instanceId,
            kindName,
            kind,
            GetSystemReport(),
            GetErrorReport(),
            archive,
            DateTimeOffset.UtcNow);
        return feedback;
    }

    /// <summary>
    /// A maxLength below 4 throws, since at least one character must precede the three-dot
    /// ellipsis. A detail at or under the limit is returned unchanged.
    /// </summary>
    private string GetFeedbackDetail(int maxLength = int.MaxValue)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 4);

        var s = FeedbackDetail;

        if (s.Length > maxLength)
        {
            s = s[..(maxLength - 3)] + "...";
        }

        return s;
    }

    /// <summary>
    /// Arms are checked in order, so General and FeatureRequest keep their names even when
    /// exceptions exist. Any other kind with exceptions is named Error Report.
    /// </summary>
    private string GetFeedbackKindName(FeedbackKind kind)
    {
        return kind switch
        {
            FeedbackKind.General => "General Feedback",
            FeedbackKind.FeatureRequest => "Feature Request",
            FeedbackKind.BugReport when !HasException => "Bug Report",
            _ when HasException => "Error Report",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Returns null when the user opts out. Otherwise the report carries only each display
    /// adapter's name and driver version.
    /// </summary>
    private SystemReport? GetSystemReport()
    {
        if (!IncludeSystemReport)
        {
            return null;
        }

        var adapters = _systemInfo.DisplayAdapters
            .Select(a => new SystemReport.DisplayAdapterInfo(a.Name, a.DriverVersion))
            .ToImmutableArray();
        return new SystemReport(adapters);
    }

    private ErrorReport? GetErrorReport()
    {
        return HasException ? new ErrorReport(Exceptions) : null;
    }

    /// <summary>
    /// On first use the builder runs on the thread pool, and its result is cached, including a
    /// null. This lets HasContent, preview and submit share one archive until IncludeLogFiles
    /// changes.
    /// </summary>
    private async Task<LogArchive?> GetLogArchive()
    {
        if (!IncludeLogFiles)
        {
            return null;
        }

        if (!_isLogArchiveBuilt)
        {
            _logArchive = await Task.Run(() => _logArchiveBuilder.TryCreate("feedback"));
            _isLogArchiveBuilt = true;
        }

        return _logArchive;
    }

    #endregion

    #region Properties

    public IReadOnlyList<FeedbackType> FeedbackTypes { get; }

    public FeedbackType SelectedFeedbackType
    {
        get => _selectedFeedbackType;
        set
        {
            // When SetProperty reports no change, the dependent flags are not re-raised.
            if (!SetProperty(ref _selectedFeedbackType, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsBugReport));
            OnPropertyChanged(nameof(IsFeatureRequest));
            OnPropertyChanged(nameof(IsGeneralFeedback));
            OnPropertyChanged(nameof(SelectedFeedbackType));
        }
    }

    public bool IsBugReport
    {
        get => SelectedFeedbackType.Kind == FeedbackKind.BugReport;
        // Setting false is ignored; this kind is deselected only by selecting another kind. The
        // same holds for the other two kind flags.
        set
        {
            // Keep an existing bug report selection, replacing any other type
            if (value && !IsBugReport)
            {
                SelectedFeedbackType = FeedbackTypes.First(f => f.Kind == FeedbackKind.BugReport);
            }
        }
    }

    public bool IsFeatureRequest
    {
        get => SelectedFeedbackType.Kind == FeedbackKind.FeatureRequest;
        set
        {
            if (value && !IsFeatureRequest)
            {
                SelectedFeedbackType = FeedbackTypes.First(f => f.Kind == FeedbackKind.FeatureRequest);
            }
        }
    }

    public bool IsGeneralFeedback
    {
        get => SelectedFeedbackType.Kind == FeedbackKind.General;
        set
        {
            if (value && !IsGeneralFeedback)
            {
                SelectedFeedbackType = FeedbackTypes.First(f => f.Kind == FeedbackKind.General);
            }
        }
    }

    public string? Email
    {
        get => _email;
        set
        {
            if (!SetProperty(ref _email, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasEmail));
            OnPropertyChanged(nameof(Email));

            // Clearing the address to blank also unchecks follow-up, so RequestFollowUp cannot
            // stay set without an email.
            if (!HasEmail)
            {
                RequestFollowUp = false;
            }
        }
    }

    public bool RequestFollowUp
    {
        get => _requestFollowUp;
        set => SetProperty(ref _requestFollowUp, value);
    }

    /// <summary>
    /// Both conditions are needed, because RequestFollowUp can be set directly while Email is
    /// blank.
    /// </summary>
    private bool IsFollowUpRequested => RequestFollowUp && HasEmail;

    public bool IncludeLicenseId
    {
        get => _includeLicenseId;
        set => SetProperty(ref _includeLicenseId, value);
    }

    public bool IncludeSystemReport
    {
        get => _includeSystemReport;
        set => SetProperty(ref _includeSystemReport, value);
    }

    public bool IncludeLogFiles
    {
        get => _includeLogFiles;
        set
        {
            if (!SetProperty(ref _includeLogFiles, value))
            {
                return;
            }

            // Builds later, when the feedback is sent, so the files are as
            // current as possible. Reset so a new archive is built if re-toggled.
            _logArchive = null;
            _isLogArchiveBuilt = false;
        }
    }

    public string FeedbackDetail
    {
        get => _feedbackDetail;
        set
        {
            if (!SetProperty(ref _feedbackDetail, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasFeedbackDetail));
            OnPropertyChanged(nameof(FeedbackDetail));
        }
    }

    public ImmutableArray<Exception> Exceptions
    {
        get => _exceptions;
        set
        {
            // HasException is raised along with Exceptions, since title, kind name and error
            // report all depend on it.
            if (!SetProperty(ref _exceptions, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasException));
            OnPropertyChanged(nameof(Exceptions));
        }
    }

    public bool HasFeedbackDetail => !string.IsNullOrWhiteSpace(FeedbackDetail);

    public bool HasException => Exceptions.Length > 0;

    public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

    public bool CanChangeFeedbackType
    {
        get => _canChangeFeedbackType;
        set => SetProperty(ref _canChangeFeedbackType, value);
    }

    /// <summary>
    /// OnViewAppearing sets this to false when there is no license key; a caller setting it false
    /// beforehand also keeps the license ID out.
    /// </summary>
    public bool CanIncludeLicenseId
    {
        get => _canIncludeLicenseId;
        set => SetProperty(ref _canIncludeLicenseId, value);
    }

    #endregion
}
