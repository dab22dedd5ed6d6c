/*
 * Declares the service contracts the application is built on: case folder paths, clipboard access,
 * ProSync activation and store calls, exhibit sticker stamping, image writing, hotkey capture,
 * media registration, navigation and dialogs, system information, updates and workspaces.
 * IOblaRoContext ties several of them together by exposing the system info, settings, messenger
 * and case provider as properties. INavigationService likewise exposes the workspace manager.
 * IFeatureActivationService and IStoreClient share the wallet id, IntentDto and
 * BulkActivationRequestItem types, so items built by one are passed to the other. Long-running
 * members take an IExecutionStatus or a CancellationToken so that callers can report progress or
 * stop them.
 */
using OblaRo;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Licensing;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Web;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;
using OblaRo.Web.Contracts.V2.Commerce;

#pragma warning disable CA1716 // Disable keyword name is a false positive for this file

namespace OblaRo.Services;

/// <summary>
/// The folder properties name a case's fixed subfolders and its database file.
/// GetAbsoluteFolderPath and IsRemapped take a CaseFolder value instead, so a caller can choose the
/// folder at run time.
/// </summary>
public interface ICasePaths
{
    string AudiovisualsFolder { get; }
    string SynchedVideosFolder { get; }
    string TranscriptsFolder { get; }
    string DocumentsFolder { get; }
    string ExportsFolder { get; }
    string NativeFolder { get; }
    string ReportsFolder { get; }
    string TreatmentsFolder { get; }
    string ModelsFolder { get; }
    string BackupFolder { get; }
    string CaseFolder { get; }
    string CaseFolderLocation { get; }
    string Database { get; }

    string GetAbsoluteFolderPath(CaseFolder folder);
    bool IsRemapped(CaseFolder folder);
}

/// <summary>
/// Every write and the text read are asynchronous, but GetRecords is synchronous. HasText and
/// HasRecords let a caller check the content before it reads.
/// </summary>
public interface IClipboard
{
    Task Set(Raster image);
    Task Set(string value);
    Task Set(IReadOnlyArray<IRecord> records);

    Task<ClipboardResult<string>> GetText();
    ClipboardResult<IReadOnlyArray<IRecord>> GetRecords();

    bool HasText { get; }
    bool HasRecords { get; }
}

/// <summary>
/// Each method works on one Deposition or a list of them. The ActivateProSync overloads differ only
/// in where the right to activate comes from: wallet credits, a checkout outcome, a token string,
/// or a wallet entitlement policy.
/// </summary>
public interface IFeatureActivationService
{
    string GetFeatureActivationSubjectId(Deposition depo);
    /// <summary>
    /// Synchronous; it returns a plan DTO built from the deposition, duration, credits and wallet
    /// instead of activating anything.
    /// </summary>
    FeatureActivationPlanDto GetProSyncFeatureActivationPlan(Deposition depo, bool isOnDemand, TimeSpan duration, decimal credits, string walletId);
    /// <summary>
    /// This overload is the only one that returns a decimal.
    /// </summary>
    Task<decimal> ActivateProSync(Deposition depo, TimeSpan duration, decimal credits, string walletId, CancellationToken ct = default);

    /// <summary>
    /// Builds one item of the type that IStoreClient.BulkSpend and BeginBulkCheckout take in their
    /// activation lists.
    /// </summary>
    BulkActivationRequestItem GetProSyncBulkActivationItem(Deposition depo, TimeSpan duration, string referenceCode);

    Task ActivateProSync(Deposition depo, FeatureActivationOutcomeDto outcome, string referenceCode = null, CancellationToken ct = default);

    Task ActivateProSync(Deposition depo, string jwt, string referenceCode, CancellationToken ct = default);

    /// <summary>
    /// RecordPendingProSyncCheckout and ClearPendingProSyncCheckout take the same kind of
    /// deposition list. IsProSyncActivationPending reports the flag and the stored intent for a
    /// single deposition.
    /// </summary>
    Task RecordPendingProSyncCheckout(IReadOnlyList<Deposition> depos, IntentDto intent, string referenceCode, CancellationToken ct = default);

    Task ClearPendingProSyncCheckout(IReadOnlyList<Deposition> depos, CancellationToken ct = default);

    Task ActivateProSync(Deposition depo, TimeSpan duration, string walletId, string entitlementPolicyId, string referenceCode, CancellationToken ct = default);

    /// <summary>
    /// Checks activation for the given duration and returns a validation result object rather than
    /// a plain bool.
    /// </summary>
    Task<FeatureActivationValidationResult> IsProSyncActivated(Deposition depo, TimeSpan duration, CancellationToken ct = default);

    Task<(bool IsPending, IntentDto Intent)> IsProSyncActivationPending(Deposition depo);
}

/// <summary>
/// Stickers are added as a batch of placements with progress reporting. They are removed, detected
/// and read back one Document at a time.
/// </summary>
public interface IImageStamper
{
    Task AddExhibitStickers(IReadOnlyList<ExhibitStickerPlacement> placements, ImageStamperSettings settings, IExecutionStatus status);
    Task RemoveExhibitSticker(Document doc, ImageStamperSettings settings, CancellationToken token = default);
    Task<bool> HasExhibitSticker(Document doc);
    Task<ExhibitStickerSettings> GetExhibitStickerSettings(Document doc);
}

/// <summary>
/// The writer is IAsyncDisposable, so callers should release it with await using or DisposeAsync
/// once they finish writing.
/// </summary>
public interface IImageWriter : IAsyncDisposable
{
    Task Write(IMediaRecord record, string path, IExecutionStatus status);
    Task Write(IMediaRecord record, string path, ImageWriterSettings settings, IExecutionStatus status);
    /// <summary>
    /// Returns the layered ImageSlide in memory instead of writing a file to a path.
    /// </summary>
    Task<ImageSlide> RenderLayers(IMediaRecord record, ImageWriterSettings settings, IExecutionStatus status);
}

public interface IInstanceIdProvider
{
    string GetInstanceId();
}

/// <summary>
/// Bind and Unbind attach and detach the hook. A capture runs from BeginCapture until EndCapture
/// returns the captured string, or until CancelCapture stops it. Because the service is an
/// IObservableObject, properties such as Captured and IsCapturing can be bound to the UI.
/// </summary>
public interface IKeyHookService : IObservableObject
{
    event EventHandler<HotkeyEventArgs> HotkeyUnhandled;
    void Bind();
    void Unbind();
    void BeginCapture(KeyHookCaptureComplete callback, KeyHookCaptureOptions options = null);
    string EndCapture();
    void CancelCapture();
    string Captured { get; }
    string CaptureLabel { get; }
    string CapturePlaceholder { get; }
    bool IsCapturing { get; }
    bool IsCapturingForPresentation { get; }
}

/// <summary>
/// CreateRegistrations turns file paths into MediaRegistration values. ValidateBatesNumbers,
/// ValidateL1Ids, PrepareRegistration, RegisterMedia and ReplaceMedia all take those values.
/// </summary>
public interface IMediaRegistrar
{
    Task ReplaceMedia(IReadOnlyArray<MediaRegistration> media, string keepReplacedMediaAndAddSuffix = null, IExecutionStatus status = null);
    int PrepareRegistration(MediaRegistration registration, IExecutionStatus status);

    Task<IReadOnlyArray<IL1MediaWithFile>> RegisterMedia(IReadOnlyArray<MediaRegistration> registrations, IExecutionStatus status);
    Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int index) where T : class, IAnnotationRecord;
    /// <summary>
    /// Same as the overload above, but it also takes an IRepositoryReadWriteContext so the copy can
    /// use a repository context the caller already holds.
    /// </summary>
    Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int index, IRepositoryReadWriteContext repo) where T : class, IAnnotationRecord;

    /// <summary>
    /// The parent type sets the child type: a Document gets Page records and an Audiovisual gets
    /// AudiovisualSegment records.
    /// </summary>
    Task<IReadOnlyArray<Page>> AddChildren(IReadOnlyList<string> paths, Document parent);
    Task<IReadOnlyArray<AudiovisualSegment>> AddChildren(IReadOnlyList<string> paths, Audiovisual parent);

    IReadOnlyArray<MediaRegistration> CreateRegistrations(IReadOnlyArray<string> paths, string registrationRootPath = null, CancellationToken token = default);
    Task<IReadOnlyArray<string>> ValidateBatesNumbers(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default);
    Task ValidateL1Ids(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default);

    bool HasValidMediaRegistrationPath(IReadOnlyArray<string> paths);
    bool IsValidRegistrationFilePath(string path);
    void ClearIdCache();
}

/// <summary>
/// Brings together view-model lifetime, focus tracking, window and dialog display, the standard
/// file and colour dialogs, and forced binding updates.
/// </summary>
public interface INavigationService : INotify
{
    ILifetimeScoped<TViewModel> CreateScoped<TViewModel>() where TViewModel : class, IDialogViewModel;
    /// <summary>
    /// This overload accepts only view models that are also ICaseScopedViewModel, and ties them to
    /// the given case context.
    /// </summary>
    ILifetimeScoped<TViewModel> CreateScoped<TViewModel>(ICaseContext caseContext) where TViewModel : class, ICaseScopedViewModel, IDialogViewModel;

    Task<TViewModel> Find<TViewModel>(Func<TViewModel, bool> predicate = null) where TViewModel : class, IViewModel;

    Task SetFocus(IViewModel viewModel, bool hasFocus);
    /// <summary>
    /// A predicate narrows the search to matching view models of the requested type. The overload
    /// below has no predicate.
    /// </summary>
    bool TryGetLastFocused<TViewModel>(out TViewModel viewModel, Func<TViewModel, bool> predicate) where TViewModel : class, IViewModel;
    bool TryGetLastFocused<TViewModel>(out TViewModel viewModel) where TViewModel : class, IViewModel;

    Task Show(IWindowViewModel viewModel);
    Task Show(IDockableViewModel viewModel, DockPosition dockPosition = DockPosition.Trailing);
    Task OpenInBrowser(string url, IExecutionStatus status);
    Task<TResult> Show<TResult>(IDialogViewModel<TResult> viewModel);
    /// <summary>
    /// Close takes a result of the same TResult type that Show&lt;TResult&gt; returns, and reports
    /// success as a bool.
    /// </summary>
    Task<bool> Close<TResult>(IDialogViewModel<TResult> viewModel, TResult result);
    Task<bool> Close(ICloseableViewModel viewModel);
    IMessageBoxViewModel CreateMessageDialog(IMessageBoxConfig config = null);
    Task ShowErrorDialog(string message, string title = null, string details = null, Exception exception = null);
    Task<FileDialogResult> ShowOpenFolderDialog(string folderPath = null, string title = null);
    Task<FileDialogResult> ShowSaveFileDialog(IFileFilter filter, string folderPath = null, string title = null);
    Task<FileDialogResult> ShowOpenFileDialog(IFileFilter filter, string folderPath = null, string title = null, bool allowMultiple = false, string filename = null);
    /// <summary>
    /// The nullable return lets a caller tell a cancelled dialog apart from a chosen colour.
    /// </summary>
    Task<Color?> ShowColorDialog(Color? color = null, IObservableList<Color> customColors = null, string title = null);

    IViewModel HotkeyFocusedViewModel { get; }
    IMainViewModel MainViewModel { get; }
    IMediaBarViewModel MediaBar { get; }
    ViewModels.Presentation.IPresentationContext Presentation { get; }
    IWorkspaceManager Workspaces { get; }
    bool IsApplicationFocused { get; }

    void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled);
    Task<bool> UpdateBindings(IViewModel viewModel, BindingUpdateDirection direction = BindingUpdateDirection.Both);
    Task<bool> UpdateAllBindings(BindingUpdateDirection direction = BindingUpdateDirection.Both);
}

public partial interface IOblaRoContext : IAppContext
{
    IDisposable SuppressSystemSleep();
    IPaths Paths { get; }
    IFileManager FileManager { get; }
    ISystemInfo SystemInfo { get; }
    IAppSettings AppSettings { get; }
    IMessenger AppMessenger { get; }
    ICaseProvider Case { get; }
    ServerStatus ServerStatus { get; }
    LicenseStatus LicenseStatus { get; }
    bool IsLicensed { get; }

    Task RefreshHelp(CancellationToken token = default);
}

/// <summary>
/// Covers the product catalogue, wallet lookup and balance, single and bulk checkout, entitlements,
/// auth scopes and ProSync quotes.
/// </summary>
public interface IStoreClient
{
    Task<ProductsPageDto> GetProductsAsync(CancellationToken ct = default);

    Task<string> GetWalletId(LicenseActivationParameters act, CancellationToken ct = default);
    Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default);
    /// <summary>
    /// Returns a decimal after applying the signed adjustment to the wallet.
    /// </summary>
    Task<decimal> AdjustWalletBalance(decimal adjustment, string walletId, CancellationToken ct = default);
    /// <summary>
    /// BeginCheckout returns an IntentDto. Its id is passed to GetCheckoutResult, which can wait up
    /// to an optional timeout and returns the outcome together with a decimal.
    /// </summary>
    Task<IntentDto> BeginCheckout(ProductDto product, ProductPriceDto price, decimal subtotal, int quantity, FulfillmentPlanDto fulfillment, CancellationToken ct = default);
    Task<(FulfillmentOutcomeDto, decimal)> GetCheckoutResult(string intentId, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<EntitlementsPageV2Dto> GetEntitlements(string walletId, CancellationToken ct = default);
    Task<bool> HasAuthScope(string scope, CancellationToken ct = default);

    Task<string> LookupWalletV2(LicenseActivationParameters act, CancellationToken ct = default);

    /// <summary>
    /// topUpCredits is optional and defaults to null.
    /// </summary>
    Task<ProSyncQuoteResponse> QuoteProSync(IReadOnlyList<ProSyncQuoteItemRequest> items, decimal? topUpCredits = null, CancellationToken ct = default);

    Task<BulkActivationResponse> BulkSpend(string walletId, IReadOnlyList<BulkActivationRequestItem> activations, CancellationToken ct = default);

    Task<IntentDto> BeginBulkCheckout(string walletId, ProSyncPurchaseQuoteDto quote, IReadOnlyList<BulkActivationRequestItem> activations, CancellationToken ct = default);

    /// <summary>
    /// GetBulkCheckoutResult takes the intent id from BeginBulkCheckout and has the same optional
    /// timeout as GetCheckoutResult.
    /// </summary>
    Task<BulkIntentResultDto> GetBulkCheckoutResult(string intentId, TimeSpan? timeout = null, CancellationToken ct = default);
}

/// <summary>
/// Refresh takes SystemInfoRefreshFlags and defaults to All. The individual Refresh methods update
/// one area each; only RefreshDisplayAdapters is asynchronous. As an IObservableObject, the
/// interface lets bound views follow changes to the properties below.
/// </summary>
public interface ISystemInfo : IObservableObject
{
    Task<IReadOnlyList<IPrinter>> GetPrinters(CancellationToken token = default);
    Task Refresh(SystemInfoRefreshFlags flags = SystemInfoRefreshFlags.All);
    void RefreshPlatformName();
    void RefreshFileManagerName();
    void RefreshGpuAccelerationStatus();
    void RefreshDisplays();
    Task RefreshDisplayAdapters();
    void RefreshBrowserName();
    void RefreshMemoryUsage();
    void RefreshProcessor();

    IKeyboard Keyboard { get; }
    IReadOnlyObservableList<IDisplay> Displays { get; }
    IReadOnlyObservableList<DisplayAdapterInfo> DisplayAdapters { get; }
    SystemMemoryInfo Memory { get; }
    ProcessorInfo Processors { get; }
    string PlatformName { get; }
    string FileManagerName { get; }
    string WebBrowserName { get; }
    string Manufacturer { get; }
    string Model { get; }
    string HardwareFingerprint { get; }
    Size DoubleClickSize { get; }
    TimeSpan DoubleClickTime { get; }
    GpuAccelerationStatus GpuAccelerationStatus { get; }
    IGpuPreferenceStore GpuPreferences { get; }
}

/// <summary>
/// CheckForUpdates accepts an optional release track. BeginUpdate takes one of the returned updates
/// and reports progress through the status.
/// </summary>
public interface IUpdatesService
{
    Task<IReadOnlyArray<AppUpdate>> CheckForUpdates(string releaseTrack = null);
    Task BeginUpdate(AppUpdate update, bool keepExistingDownloads, IExecutionStatus status);

    AppUpdate Current { get; }
    bool HasCurrent { get; }
    bool IsLaunchCheckEnabled { get; }

    bool HasReleaseNotes { get; }
    bool IsLoadingReleaseNotes { get; }
    bool IsReleaseNotesUnavailable { get; }
}

/// <summary>
/// TryLoadWorkspace and TrySaveWorkspace report failure through their bool result.
/// RefreshCustomWorkspaces rebuilds the Custom list.
/// </summary>
public interface IWorkspaceManager
{
    event EventHandler WorkspaceChanged;

    Task<bool> TryLoadWorkspace(string path, CancellationToken token = default);
    Task<bool> TrySaveWorkspace(string path, CancellationToken token = default);
    Task RefreshCustomWorkspaces();

    string Current { get; }
    IReadOnlyArray<Workspace> Custom { get; }
    bool HasCustomWorkspaces { get; }
}
