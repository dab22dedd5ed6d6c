/*
 * Holds the state that the media tree's context menu binds to: mostly boolean flags saying which
 * commands apply to the current selection, plus computed flags built from them. Each settable flag
 * is stored through Notifier.SetProperty. When SetProperty reports a change, setters whose value
 * feeds a computed property (CanInsert, HasAddInsertOptions, HasScriptOptions,
 * CanOptimizeOrCleanUp, IsDepositionAnnotationOrNativeFile, HasNotebooks) also raise change
 * notifications for it, so bound menu items refresh together. SelectedMediaType drives a family of
 * Is* checks. Helpers fetch typed selected records, optionally loading their children inside a
 * held case context, test notebook tags, and rebuild the highlighter options.
 */
using System.Linq;

using Humanizer;

namespace OblaRo.ViewModels.MediaTrees;

public partial class MediaTreeContextualMenuViewModel : ContextualMenuViewModel, IMediaTreeContextualMenuViewModel
{
	/// <summary>
	/// Get-only, so it can only be assigned during construction; RebuildHighlighterOptions reads
	/// its Highlighters list.
	/// </summary>
	protected ITranscriptToolkit TranscriptToolkit
	{
		get;
	}

	protected IDataContext DataContext
	{
		get;
	}

	protected IReadOnlyArray<RecordCommandParameter> CommandParameters
	{
		get;
	}

	public bool IsReadOnlyDesignation
	{
		get => _isReadOnlyDesignation;
		set => Notifier.SetProperty(ref _isReadOnlyDesignation, value);
	}

	public bool CanPublishAsText
	{
		get => _canPublishAsText;
		set => Notifier.SetProperty(ref _canPublishAsText, value);
	}

	public bool HasDesignationOptions
	{
		get => _hasDesignationOptions;
		set => Notifier.SetProperty(ref _hasDesignationOptions, value);
	}

	public bool CanSetTargetNotebook
	{
		get => _canSetTargetNotebook;
		set => Notifier.SetProperty(ref _canSetTargetNotebook, value);
	}

	public string? EditCaption
	{
		get => _editCaption;
		set => Notifier.SetProperty(ref _editCaption, value);
	}

	public bool CanEditSingle
	{
		get => _canEditSingle;
		set => Notifier.SetProperty(ref _canEditSingle, value);
	}

	public bool CanEditMultipleIds
	{
		get => _canEditMultipleIds;
		set => Notifier.SetProperty(ref _canEditMultipleIds, value);
	}

	public bool CanEditMultipleNames
	{
		get => _canEditMultipleNames;
		set => Notifier.SetProperty(ref _canEditMultipleNames, value);
	}

	public bool CanEditMultipleBatesNumbers
	{
		get => _canEditMultipleBatesNumbers;
		set => Notifier.SetProperty(ref _canEditMultipleBatesNumbers, value);
	}

	public bool CanAddBatesNumbers
	{
		get => _canAddBatesNumbers;
		set => Notifier.SetProperty(ref _canAddBatesNumbers, value);
	}

	public bool CanRenumberIds
	{
		get => _canRenumberIds;
		set => Notifier.SetProperty(ref _canRenumberIds, value);
	}

	public bool CanDeleteFromDisk
	{
		get => _canDeleteFromDisk;
		set => Notifier.SetProperty(ref _canDeleteFromDisk, value);
	}

	public bool CanAddPages
	{
		get => _canAddPages;
		set
		{
			// HasAddInsertOptions has no backing field, so it must be raised from every setter it
			// reads.
			if (!Notifier.SetProperty(ref _canAddPages, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddPages));
		}
	}

	public bool CanAddSegments
	{
		get => _canAddSegments;
		set
		{
			if (!Notifier.SetProperty(ref _canAddSegments, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddSegments));
		}
	}

	public bool CanAddClips
	{
		get => _canAddClips;
		set
		{
			if (!Notifier.SetProperty(ref _canAddClips, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddClips));
		}
	}

	public bool CanAddToNotebook
	{
		get => _canAddToNotebook;
		set
		{
			if (!Notifier.SetProperty(ref _canAddToNotebook, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddToNotebook));
		}
	}

	/// <summary>
	/// Each of the four insert setters announces CanInsert, because that property has no field and
	/// is only recomputed when a binding reads it again.
	/// </summary>
	public bool CanInsertClips
	{
		get => _canInsertClips;
		set
		{
			if (!Notifier.SetProperty(ref _canInsertClips, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanInsert));
			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanInsertClips));
		}
	}

	public bool CanInsertAnnotations
	{
		get => _canInsertAnnotations;
		set
		{
			if (!Notifier.SetProperty(ref _canInsertAnnotations, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanInsert));
			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanInsertAnnotations));
		}
	}

	public bool CanInsertDesignations
	{
		get => _canInsertDesignations;
		set
		{
			if (!Notifier.SetProperty(ref _canInsertDesignations, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanInsert));
			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanInsertDesignations));
		}
	}

	public bool CanInsertVarious
	{
		get => _canInsertVarious;
		set
		{
			if (!Notifier.SetProperty(ref _canInsertVarious, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanInsert));
			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanInsertVarious));
		}
	}

	/// <summary>
	/// True as soon as any one insert flag is set; for example, only CanInsertClips true gives
	/// true.
	/// </summary>
	public bool CanInsert
		=> CanInsertDesignations || CanInsertVarious || CanInsertAnnotations || CanInsertClips;

	public bool CanCopyZoom
	{
		get => _canCopyZoom;
		set => Notifier.SetProperty(ref _canCopyZoom, value);
	}

	public bool CanPasteZoom
	{
		get => _canPasteZoom;
		set => Notifier.SetProperty(ref _canPasteZoom, value);
	}

	public bool CanAddVarious
	{
		get => _canAddVarious;
		set
		{
			if (!Notifier.SetProperty(ref _canAddVarious, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddVarious));
		}
	}

	/// <summary>
	/// OR of eleven flags, each of whose setters announces this property. CanInsertClips and
	/// CanInsertAnnotations are not among them, so a selection that allows only those inserts
	/// leaves this false. A new flag added here needs the same notification in its setter.
	/// </summary>
	public bool HasAddInsertOptions
		=> CanAddClips ||
		   CanAddPages ||
		   CanAddSegments ||
		   CanAddVarious ||
		   CanInsertVarious ||
		   CanInsertDesignations ||
		   CanAddToNotebook ||
		   CanAddNotebookOnly ||
		   CanAddDesignationScriptOnly ||
		   CanAddMediaScriptOnly ||
		   CanAddTimelineScriptOnly;

	public bool HasNotebookOptions
	{
		get => _hasNotebookOptions;
		set => Notifier.SetProperty(ref _hasNotebookOptions, value);
	}

	public bool HasNotebookSortOptions
	{
		get => _hasNotebookSortOptions;
		set => Notifier.SetProperty(ref _hasNotebookSortOptions, value);
	}

	public bool CanAddNotebook
	{
		get => _canAddNotebook;
		set => Notifier.SetProperty(ref _canAddNotebook, value);
	}

	public bool CanAddDesignationScript
	{
		get => _canAddDesignationScript;
		set => Notifier.SetProperty(ref _canAddDesignationScript, value);
	}

	public bool CanAddMediaScript
	{
		get => _canAddMediaScript;
		set => Notifier.SetProperty(ref _canAddMediaScript, value);
	}

	public bool CanAddTimelineScript
	{
		get => _canAddTimelineScript;
		set => Notifier.SetProperty(ref _canAddTimelineScript, value);
	}

	public bool CanAddNotebookOnly
	{
		get => _canAddNotebookOnly;
		set
		{
			if (!Notifier.SetProperty(ref _canAddNotebookOnly, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddNotebookOnly));
		}
	}

	public bool CanAddDesignationScriptOnly
	{
		get => _canAddDesignationScriptOnly;
		set
		{
			if (!Notifier.SetProperty(ref _canAddDesignationScriptOnly, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddDesignationScriptOnly));
		}
	}

	public bool CanAddMediaScriptOnly
	{
		get => _canAddMediaScriptOnly;
		set
		{
			if (!Notifier.SetProperty(ref _canAddMediaScriptOnly, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddMediaScriptOnly));
		}
	}

	public bool CanAddTimelineScriptOnly
	{
		get => _canAddTimelineScriptOnly;
		set
		{
			if (!Notifier.SetProperty(ref _canAddTimelineScriptOnly, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAddInsertOptions));
			OnPropertyChanged(nameof(CanAddTimelineScriptOnly));
		}
	}

	public bool CanStampDocuments
	{
		get => _canStampDocuments;
		set => Notifier.SetProperty(ref _canStampDocuments, value);
	}

	public bool CanCreateDocumentFrom
	{
		get => _canCreateDocumentFrom;
		set => Notifier.SetProperty(ref _canCreateDocumentFrom, value);
	}

	public bool IsNotebookRoot
	{
		get => _isNotebookRoot;
		set => Notifier.SetProperty(ref _isNotebookRoot, value);
	}

	public bool IsNotebook
	{
		get => _isNotebook;
		set => Notifier.SetProperty(ref _isNotebook, value);
	}

	public bool IsNonTargetNotebook
	{
		get => _isNonTargetNotebook;
		set => Notifier.SetProperty(ref _isNonTargetNotebook, value);
	}

	public bool IsNotebookContainer
	{
		get => _isNotebookContainer;
		set => Notifier.SetProperty(ref _isNotebookContainer, value);
	}

	/// <summary>
	/// Also announces IsDepositionAnnotationOrNativeFile, which reads this flag directly as well as
	/// the media type.
	/// </summary>
	public bool IsNativeFile
	{
		get => _isNativeFile;
		set
		{
			if (!Notifier.SetProperty(ref _isNativeFile, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsDepositionAnnotationOrNativeFile));
			OnPropertyChanged(nameof(IsNativeFile));
		}
	}

	/// <summary>
	/// Announces HasScriptOptions because that property reads this flag in negated form.
	/// </summary>
	public bool IsNotebookMedia
	{
		get => _isNotebookMedia;
		set
		{
			if (!Notifier.SetProperty(ref _isNotebookMedia, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasScriptOptions));
			OnPropertyChanged(nameof(IsNotebookMedia));
		}
	}

	/// <summary>
	/// Every Is* property below is computed from this value, so one change re-announces all of
	/// them. A new type-based property must be added to this list, or bindings to it will not
	/// refresh.
	/// </summary>
	public MediaType SelectedMediaType
	{
		get => _selectedMediaType;
		set
		{
			if (!Notifier.SetProperty(ref _selectedMediaType, value))
			{
				return;
			}

			OnPropertyChanged(nameof(IsDocument));
			OnPropertyChanged(nameof(IsTreatment));
			OnPropertyChanged(nameof(IsAudiovisual));
			OnPropertyChanged(nameof(IsAudiovisualSegment));
			OnPropertyChanged(nameof(IsDesignationScript));
			OnPropertyChanged(nameof(IsDesignationScene));
			OnPropertyChanged(nameof(IsMediaScript));
			OnPropertyChanged(nameof(IsMediaScene));
			OnPropertyChanged(nameof(IsTimelineScript));
			OnPropertyChanged(nameof(IsTimelineScene));
			OnPropertyChanged(nameof(IsScriptRecord));
			OnPropertyChanged(nameof(IsDeposition));
			OnPropertyChanged(nameof(IsPage));
			OnPropertyChanged(nameof(IsMediaOrTimelineScene));
			OnPropertyChanged(nameof(IsMediaOrTimelineScript));
			OnPropertyChanged(nameof(IsDepositionAnnotationOrNativeFile));
			OnPropertyChanged(nameof(SelectedMediaType));
		}
	}

	/// <summary>
	/// True for Deposition, DepositionAnnotation and Treatment types, or whenever IsNativeFile is
	/// set, whatever the type. For example, a Document with IsNativeFile true gives true.
	/// </summary>
	public bool IsDepositionAnnotationOrNativeFile
		=> IsDeposition || IsNativeFile || SelectedMediaType == MediaType.DepositionAnnotation || SelectedMediaType == MediaType.Treatment;

	public bool IsDeposition
		=> SelectedMediaType == MediaType.Deposition;

	public bool IsDocument
		=> SelectedMediaType == MediaType.Document;

	public bool IsTreatment
		=> SelectedMediaType == MediaType.Treatment;

	public bool IsAudiovisual
		=> SelectedMediaType == MediaType.Audiovisual;

	public bool IsAudiovisualSegment
		=> SelectedMediaType == MediaType.AudiovisualSegment;

	public bool IsDesignationScript
		=> SelectedMediaType == MediaType.DesignationScript;

	public bool IsDesignationScene
		=> SelectedMediaType == MediaType.DesignationScene;

	public bool IsMediaScript
		=> SelectedMediaType == MediaType.MediaScript;

	/// <summary>
	/// Uses the IsScriptType extension, so which types count as script records is decided there,
	/// not by the equality checks in this class.
	/// </summary>
	public bool IsScriptRecord
		=> SelectedMediaType.IsScriptType();

	public bool IsMediaScene
		=> SelectedMediaType == MediaType.MediaScene;

	/// <summary>
	/// Also requires the Timelines feature: with it off, a TimelineScript selection reads false
	/// here and in IsMediaOrTimelineScript. A change to the feature flag raises no notification
	/// from this class.
	/// </summary>
	public bool IsTimelineScript
		=> SelectedMediaType == MediaType.TimelineScript && Globals.HasFeature_Timelines;

	public bool IsTimelineScene
		=> SelectedMediaType == MediaType.TimelineScene && Globals.HasFeature_Timelines;

	public bool IsPage
		=> SelectedMediaType == MediaType.Page;

	public bool IsMediaOrTimelineScene
		=> IsMediaScene || IsTimelineScene;

	public bool IsMediaOrTimelineScript
		=> IsMediaScript || IsTimelineScript;

	public bool HasMediaScriptOptions
	{
		get => _hasMediaScriptOptions;
		set
		{
			if (!Notifier.SetProperty(ref _hasMediaScriptOptions, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasScriptOptions));
			OnPropertyChanged(nameof(HasMediaScriptOptions));
		}
	}

	public bool HasDesignationScriptOptions
	{
		get => _hasDesignationScriptOptions;
		set
		{
			if (!Notifier.SetProperty(ref _hasDesignationScriptOptions, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasScriptOptions));
			OnPropertyChanged(nameof(HasDesignationScriptOptions));
		}
	}

	public bool HasDesignationSceneOptions
	{
		get => _hasDesignationSceneOptions;
		set
		{
			if (!Notifier.SetProperty(ref _hasDesignationSceneOptions, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasScriptOptions));
			OnPropertyChanged(nameof(HasDesignationSceneOptions));
		}
	}

	/// <summary>
	/// Unlike the other script option flags, this one does not feed HasScriptOptions, so only its
	/// own name is announced.
	/// </summary>
	public bool HasAVSegmentOptions
	{
		get => _hasAVSegmentOptions;
		set
		{
			if (!Notifier.SetProperty(ref _hasAVSegmentOptions, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasAVSegmentOptions));
		}
	}

	/// <summary>
	/// Media script options count only outside notebooks. For example, HasMediaScriptOptions true
	/// with IsNotebookMedia true and the other two flags false gives false.
	/// </summary>
	public bool HasScriptOptions
		=> HasDesignationScriptOptions || HasDesignationSceneOptions || (HasMediaScriptOptions && !IsNotebookMedia);

	public bool CanAutoAdvance
	{
		get => _canAutoAdvance;
		set
		{
			if (!Notifier.SetProperty(ref _canAutoAdvance, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanAutoAdvance));
		}
	}

	/// <summary>
	/// Recomputed on read; each of the four setters it reads announces it.
	/// </summary>
	public bool CanOptimizeOrCleanUp
		=> CanCleanupDocuments || CanOptimizePdf || CanOptimizeVideo || CanOptimizeAudio;

	public bool CanCleanupDocuments
	{
		get => _canCleanupDocuments;
		set
		{
			if (!Notifier.SetProperty(ref _canCleanupDocuments, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
			OnPropertyChanged(nameof(CanCleanupDocuments));
		}
	}

	public bool CanShowScrollingText
	{
		get => _canShowScrollingText;
		set => Notifier.SetProperty(ref _canShowScrollingText, value);
	}

	public bool CanHideScrollingText
	{
		get => _canHideScrollingText;
		set => Notifier.SetProperty(ref _canHideScrollingText, value);
	}

	public bool CanOptimizePdf
	{
		get => _canOptimizePdf;
		set
		{
			if (!Notifier.SetProperty(ref _canOptimizePdf, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
			OnPropertyChanged(nameof(CanOptimizePdf));
		}
	}

	public bool CanOptimizeVideo
	{
		get => _canOptimizeVideo;
		set
		{
			if (!Notifier.SetProperty(ref _canOptimizeVideo, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
			OnPropertyChanged(nameof(CanOptimizeVideo));
		}
	}

	public bool CanOptimizeAudio
	{
		get => _canOptimizeAudio;
		set
		{
			if (!Notifier.SetProperty(ref _canOptimizeAudio, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
			OnPropertyChanged(nameof(CanOptimizeAudio));
		}
	}

	public bool CanMarkAsAdmitted
	{
		get => _canMarkAsAdmitted;
		set => Notifier.SetProperty(ref _canMarkAsAdmitted, value);
	}

	public bool CanUnmarkAsAdmitted
	{
		get => _canMarkAsUnadmitted;
		set => Notifier.SetProperty(ref _canMarkAsUnadmitted, value);
	}

	public bool CanMarkL1AsAdmitted
	{
		get => _canMarkL1AsAdmtited;
		set => Notifier.SetProperty(ref _canMarkL1AsAdmtited, value);
	}

	/// <summary>
	/// A real change is logged via LogPropertyChanged before listeners are notified; setting the
	/// same value neither logs nor notifies.
	/// </summary>
	public bool IsAutoAdvance
	{
		get => _isAutoAdvance;
		set
		{
			if (!Notifier.SetProperty(ref _isAutoAdvance, value))
			{
				return;
			}

			LogPropertyChanged(nameof(IsAutoAdvance));
			OnPropertyChanged(nameof(IsAutoAdvance));
		}
	}

	/// <summary>
	/// Same log-then-notify pattern as IsAutoAdvance.
	/// </summary>
	public double AutoAdvanceWaitTime
	{
		get => _autoAdvanceWaitTime;
		set
		{
			if (!Notifier.SetProperty(ref _autoAdvanceWaitTime, value))
			{
				return;
			}

			LogPropertyChanged(nameof(AutoAdvanceWaitTime));
			OnPropertyChanged(nameof(AutoAdvanceWaitTime));
		}
	}

	/// <summary>
	/// Replacing the list announces HasNotebooks, which depends on its Count.
	/// </summary>
	public IReadOnlyArray<NotebookMenuItemViewModel> Notebooks
	{
		get => _notebooks;
		set
		{
			if (!Notifier.SetProperty(ref _notebooks, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasNotebooks));
			OnPropertyChanged(nameof(Notebooks));
		}
	}

	public bool IsAddVariousEnabled
	{
		get => _isAddVariousEnabled;
		set => Notifier.SetProperty(ref _isAddVariousEnabled, value);
	}

	public bool CanEditClip
	{
		get => _canEditClip;
		set => Notifier.SetProperty(ref _canEditClip, value);
	}

	public bool CanEditDesignation
	{
		get => _canEditDesignation;
		set => Notifier.SetProperty(ref _canEditDesignation, value);
	}

	/// <summary>
	/// Computed from SelectedRecords on every read. No setter in this class announces it, so
	/// bindings see a new value only when it is read again.
	/// </summary>
	public bool IsSingleSelected
		=> SelectedRecords.Count == 1;

	public bool HasExtensionsFeature
		=> Globals.HasFeature_Extensions;

	/// <summary>
	/// The private setter always raises both notifications, with no equality check. The getter uses
	/// the null-forgiving operator, so this must be assigned before HasReportExtensions is read, or
	/// reading Count on null throws.
	/// </summary>
	public IReadOnlyList<PluginReportMenuItem> ReportExtensions
	{
		get => _reportExtensions!;
		private set
		{
			_reportExtensions = value;
			OnPropertyChanged(nameof(ReportExtensions));
			OnPropertyChanged(nameof(HasReportExtensions));
		}
	}

	/// <summary>
	/// Same pattern as ReportExtensions, paired with HasExportExtensions.
	/// </summary>
	public IReadOnlyList<PluginReportMenuItem> ExportExtensions
	{
		get => _exportExtensions!;
		private set
		{
			_exportExtensions = value;
			OnPropertyChanged(nameof(ExportExtensions));
			OnPropertyChanged(nameof(HasExportExtensions));
		}
	}

	public bool HasReportExtensions
		=> ReportExtensions.Count > 0;

	public bool HasExportExtensions
		=> ExportExtensions.Count > 0;

	/// <summary>
	/// The null-conditional gives null when Notebooks is null, and null &gt; 0 is false, so an
	/// unset list reads as having no notebooks.
	/// </summary>
	public bool HasNotebooks
		=> Notebooks?.Count > 0;

	/// <summary>
	/// Hides the base Target with a cast, which throws InvalidCastException if the base target does
	/// not implement IMediaTreeViewModel.
	/// </summary>
	public new IMediaTreeViewModel Target
		=> (IMediaTreeViewModel)base.Target;

	/// <summary>
	/// When every selected record is already TOfType (an empty selection also counts, since All is
	/// true on empty), each is mapped with an as-cast, dropping nulls; otherwise only records of
	/// that type are kept. If children are requested and any result is a parent record, one read
	/// repository is opened and children are loaded one parent at a time. If the case cannot be
	/// held, the records come back without loading.
	/// </summary>
	private async Task<IReadOnlyArray<TOfType>> GetSelectedRecords<TOfType>(bool loadChildren = false)
		where TOfType : class, IRecord
	{
		var preselected = SelectedRecords.All(r => r is TOfType);
		var selectedRecords = ReadOnlyArray<TOfType>.Empty as IReadOnlyArray<TOfType>;

		if (preselected)
		{
			selectedRecords = SelectedRecords.SelectToReadOnlyWhereNotNull(r => r as TOfType);
		}
		else
		{
			selectedRecords = SelectedRecords.ToReadOnlyWhereOfType<TOfType>();
		}

		if (loadChildren && selectedRecords.OfType<IParentRecord>().Any())
		{
			if (ViewModelContext.Case.TryHold(out var caseContext))
			{
				using (caseContext)
				{
					// using var disposes the repository when the block ends, before the held case
					// context is released.
					using var repo = await caseContext.Repository.OpenRead();

					foreach (var parent in selectedRecords.OfType<IParentRecord>())
					{
						await parent.LoadChildren(repo);
					}
				}
			}
		}

		return selectedRecords;
	}

	/// <summary>
	/// An empty tag means no tags: it is true when every selected notebook has zero tags or null
	/// attributes. Otherwise every notebook must contain the tag, and a notebook with null
	/// attributes fails. With no notebooks selected, All returns true in both branches.
	/// </summary>
	protected bool IsNotebookTagSet(Tag tag)
	{
		return tag.IsEmpty
				? SelectedRecords.OfType<Notebook>().All(n => (n.Attributes?.Tags.Count ?? 0) == 0)
				: SelectedRecords.OfType<Notebook>().All(n => n.Attributes?.Tags.Contains(tag) == true);
	}

	/// <summary>
	/// The case context is held for the whole rebuild and released afterwards. If it cannot be
	/// held, or the toolkit has no highlighters, the method returns early and the existing
	/// Highlighters options stay as they were.
	/// </summary>
	protected void RebuildHighlighterOptions()
	{
		if (!ViewModelContext.Case.TryHold(out var caseContext))
		{
			return;
		}

		using (caseContext)
		{
			var highlighters = TranscriptToolkit.Highlighters;

			if (highlighters.Count == 0)
			{
				return;
			}

			// Each highlighter becomes one option labelled with its DisplayName and carrying the
			// highlighter itself as its value.
			Highlighters.SetItems(highlighters.SelectToReadOnly(h => Option.Create(h.DisplayName, h)));

			// If the menu is already open, PrepareForShow runs again so the visible items match
			// the new highlighter list.
			if (IsShown)
			{
				PrepareForShow();
			}
		}
	}

	/// <summary>
	/// Twelve media types allow adding to a notebook. Deposition and any value not listed fall to
	/// the default and give false. Unlike IsTimelineScript, the timeline types here are not checked
	/// against the Timelines feature.
	/// </summary>
	private static bool SupportsAddToNotebook(MediaType mediaType)
	{
		return mediaType switch
		{
			MediaType.Document or
			MediaType.Audiovisual or
			MediaType.MediaScript or
			MediaType.Page or
			MediaType.AudiovisualSegment or
			MediaType.MediaScene or
			MediaType.Treatment or
			MediaType.DepositionAnnotation or
			MediaType.DesignationScript or
			MediaType.DesignationScene or
			MediaType.TimelineScript or
			MediaType.TimelineScene => true,
			_ => false,
		};
	}

	#region -- Event Handlers --

	/// <summary>
	/// The task from TaskHelper is discarded, so this handler returns without waiting for
	/// RebuildNotebookTagOptions to finish.
	/// </summary>
	private void NotebookTags_ItemsChanged(object? sender, CollectionChangeEventArgs<Tag> e)
	{
		TaskHelper.InvokeAndReturnAsTask(RebuildNotebookTagOptions);
	}

	/// <summary>
	/// Unlike the notebook tag handler, this returns the task, so the code that raises the event
	/// can await the rebuild.
	/// </summary>
	private Task Highlighters_ItemsChanged(object? sender, EventArgs e)
	{
		return TaskHelper.InvokeAndReturnAsTask(RebuildHighlighterOptions);
	}

	#endregion
}
