/*
 * Dialog view model that adds either a media link or a link-clearing entry to one transcript line
 * of a designation. On confirm, ValidateYesResult resolves the typed media ID against the case
 * repository and stores the match in ValidatedMedia. OnYesResult reads that value to pick which
 * insert to make, and it saves the insert in a single read-write repository session. The
 * split-screen choice is loaded from app settings when the view appears, and it is written back
 * only after a real link is saved.
 */
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAddLinkViewModel))]
public class AddLinkViewModel : CaseScopedDialogViewModel, IAddLinkViewModel
{
	//--------------------------------------------------
	// Instance Fields

	private string? _mediaId;
	private bool _splitScreen;
	private bool _hideVideo;
	private bool _hideScrollingText;

	//--------------------------------------------------
	// Constructors

	public AddLinkViewModel(Designation designation, TranscriptLine line, ICaseContext caseContext,
		ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext)
		: base(caseContext, viewModelContext)
	{
		DisplayName = "Add Link";
		YesOkCaption = "Save Changes";

		Guard.IsNotNull(designation, nameof(designation));
		Guard.IsNotNull(line, nameof(line));

		TranscriptToolkit = transcriptToolkit;
		Designation = designation;
		Line = line;
	}

	//--------------------------------------------------
	// Overrides

	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();
		// Runs each time the view appears, so a split-screen choice made before the view reappears
		// is replaced by the saved default.
		SplitScreen = OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen;
	}

	protected override async Task<bool> ValidateYesResult()
	{
		if (!await base.ValidateYesResult()) return false;

		var mediaId = MediaId;
		// A blank or whitespace ID skips the lookup and leaves ValidatedMedia unset, and
		// OnYesResult treats a null ValidatedMedia as a request to clear the link.
		if (!string.IsNullOrWhiteSpace(mediaId))
		{
			// The ID search can return records of several kinds, but only the first one that
			// implements IMediaRecord counts. An ID that matches only non-media records therefore
			// fails validation.
			var media = (await CaseContext.Repository.Read(r => r.FindByMediaId(mediaId))).OfType<IMediaRecord>().FirstOrDefault();
			if (media == null)
			{
				var message = $"The ID '{mediaId}' isn't a valid media source.";
				await NavigationService.ShowWarningDialog(message, "Error");
				return false;
			}

			// This is the only place ValidatedMedia is set, so OnYesResult depends on the result
			// of this validation.
			ValidatedMedia = media;
		}

		return true;
	}

	protected override async Task OnYesResult()
	{
		var media = ValidatedMedia;
		var isUnlink = media == null;
		using (var repo = await CaseContext.Repository.OpenReadWrite())
		{
			if (isUnlink)
			{
				Link = await TranscriptToolkit.InsertClearLink(Designation, Line, null, repo);
			}
			else
			{
				Link = await TranscriptToolkit.InsertLink(Designation, Line, media!, false,
					HideScrollingText, HideVideo, SplitScreen, null, repo);
				// Only saving a real link updates the remembered split-screen default. A clear
				// leaves it unchanged.
				OblaRoContext.AppSettings.Designations.IsLinkDefaultSplitScreen = SplitScreen;
			}

			// The commit happens inside the using block, so the insert is saved before the
			// repository session is disposed.
			await repo.CommitChanges();
		}

		await base.OnYesResult();
	}

	//--------------------------------------------------
	// Properties

	private IMediaRecord? ValidatedMedia { get; set; }

	private ITranscriptToolkit TranscriptToolkit { get; }

	public Designation Designation { get; }

	public TranscriptLine Line { get; }

	/// <summary>
	/// Null until OnYesResult runs. After that it holds the inserted link or clear-link entry.
	/// </summary>
	public Link? Link { get; private set; }

	public string? MediaId
	{
		get => _mediaId;
		set => Notifier.SetProperty(ref _mediaId, value);
	}

	public bool SplitScreen
	{
		get => _splitScreen;
		set => Notifier.SetProperty(ref _splitScreen, value);
	}

	public bool HideVideo
	{
		get => _hideVideo;
		set => Notifier.SetProperty(ref _hideVideo, value);
	}

	public bool HideScrollingText
	{
		get => _hideScrollingText;
		set => Notifier.SetProperty(ref _hideScrollingText, value);
	}
}
