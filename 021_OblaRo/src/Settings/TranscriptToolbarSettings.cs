/*
 * Stores one visibility flag per transcript toolbar control plus a flag for the default find
 * direction, each as a notifying property over a private field. SetDefaults runs the base
 * defaults, then turns every visibility flag on and IsFindPreviousDefault off. CopyTo and
 * IsEquivalent each call the base version first and then walk the same twelve properties, so a new
 * property needs matching lines in SetDefaults, CopyTo and IsEquivalent. The go-to and search
 * setters also announce the derived IsGoToOrSearchFieldVisible, which has no field of its own.
 */
namespace OblaRo.Settings
{
    /// <summary>
    /// Settings for the transcript toolbar
    /// </summary>
    public class TranscriptToolbarSettings : ToolbarSettings<TranscriptToolbarSettings>
    {
        #region Fields

        private bool _isPublishButtonVisible;
        private bool _isPreviewSelectionButtonVisible;
        private bool _isAddSelectionButtonVisible;
        private bool _isAddFullTranscriptAsNewListButtonVisible;
        private bool _isPinTranscriptButtonVisible;
        private bool _isTextSizeMenuVisible;
        private bool _isDepositionListVisible;
        private bool _isHighlighterListVisible;
        private bool _isShowHideColumnMenuVisible;
        private bool _isGoToFieldVisible;
        private bool _isSearchFieldVisible;
        
        /// <summary>
        /// Unlike the fields above this one is not a visibility flag; it defaults to false and is
        /// copied and compared like the others.
        /// </summary>
        private bool _isFindPreviousDefault;

        #endregion
        #region Methods

        public override void SetDefaults()
        {
            base.SetDefaults();

            IsPublishButtonVisible = true;
            IsPreviewSelectionButtonVisible = true;
            IsAddSelectionButtonVisible = true;
            IsAddFullTranscriptAsNewListButtonVisible = true;
            IsPinTranscriptButtonVisible = true;
            IsTextSizeMenuVisible = true;
            IsDepositionListVisible = true;
            IsHighlighterListVisible = true;
            IsShowHideColumnMenuVisible = true;
            IsGoToFieldVisible = true;
            IsSearchFieldVisible = true;
            IsFindPreviousDefault = false;
        }

        public override void CopyTo(TranscriptToolbarSettings destination, bool deepCopy = false)
        {
            // Inherited toolbar settings are copied before the twelve flags of this class.
            base.CopyTo(destination, deepCopy);

            destination.IsPublishButtonVisible = this.IsPublishButtonVisible;
            destination.IsPreviewSelectionButtonVisible = this.IsPreviewSelectionButtonVisible;
            destination.IsAddSelectionButtonVisible = this.IsAddSelectionButtonVisible;
            destination.IsAddFullTranscriptAsNewListButtonVisible = this.IsAddFullTranscriptAsNewListButtonVisible;
            destination.IsPinTranscriptButtonVisible = this.IsPinTranscriptButtonVisible;
            destination.IsTextSizeMenuVisible = this.IsTextSizeMenuVisible;
            destination.IsDepositionListVisible = this.IsDepositionListVisible;
            destination.IsHighlighterListVisible = this.IsHighlighterListVisible;
            destination.IsShowHideColumnMenuVisible = this.IsShowHideColumnMenuVisible;
            destination.IsGoToFieldVisible = this.IsGoToFieldVisible;
            // Assigning through these two setters makes the destination also announce
            // IsGoToOrSearchFieldVisible when its value for either field changes.
            destination.IsSearchFieldVisible = this.IsSearchFieldVisible;
            destination.IsFindPreviousDefault = IsFindPreviousDefault;
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // The base comparison runs first, so a mismatch in inherited settings returns false
            // before any type check or flag comparison.
            if (!base.IsEquivalent(other, tolerance))
            {
                return false;
            }

            // A null other also fails this pattern match, so comparing with null returns false
            // here if the base has not already done so.
            if (other is not TranscriptToolbarSettings settings)
            {
                return false;
            }

            // All twelve checks are plain bool comparisons that return at the first mismatch; the
            // tolerance only matters to the base comparison, since none of these values are
            // numbers.
            if (settings.IsPublishButtonVisible != this.IsPublishButtonVisible)
            {
                return false;
            }

            if (settings.IsPreviewSelectionButtonVisible != this.IsPreviewSelectionButtonVisible)
            {
                return false;
            }

            if (settings.IsAddSelectionButtonVisible != this.IsAddSelectionButtonVisible)
            {
                return false;
            }

            if (settings.IsAddFullTranscriptAsNewListButtonVisible != this.IsAddFullTranscriptAsNewListButtonVisible)
            {
                return false;
            }

            if (settings.IsPinTranscriptButtonVisible != this.IsPinTranscriptButtonVisible)
            {
                return false;
            }

            if (settings.IsTextSizeMenuVisible != this.IsTextSizeMenuVisible)
            {
                return false;
            }

            if (settings.IsDepositionListVisible != this.IsDepositionListVisible)
            {
                return false;
            }

            if (settings.IsHighlighterListVisible != this.IsHighlighterListVisible)
            {
                return false;
            }

            if (settings.IsShowHideColumnMenuVisible != this.IsShowHideColumnMenuVisible)
            {
                return false;
            }

            if (settings.IsGoToFieldVisible != this.IsGoToFieldVisible)
            {
                return false;
            }

            if (settings.IsSearchFieldVisible != this.IsSearchFieldVisible)
            {
                return false;
            }

            // The derived IsGoToOrSearchFieldVisible is not compared, because it follows entirely
            // from the two flags checked above.
            if (settings.IsFindPreviousDefault != this.IsFindPreviousDefault)
            {
                return false;
            }

            // Reached only when the base agrees and all twelve flags match.
            return true;
        }
        
        #endregion
        #region Properties

        public bool IsPublishButtonVisible
        {
            get => _isPublishButtonVisible;
            set => Notifier.SetProperty(ref _isPublishButtonVisible, value);
        }

        public bool IsPreviewSelectionButtonVisible
        {
            get => _isPreviewSelectionButtonVisible;
            set => Notifier.SetProperty(ref _isPreviewSelectionButtonVisible, value);
        }

        public bool IsAddSelectionButtonVisible
        {
            get => _isAddSelectionButtonVisible;
            set => Notifier.SetProperty(ref _isAddSelectionButtonVisible, value);
        }

        public bool IsAddFullTranscriptAsNewListButtonVisible
        {
            get => _isAddFullTranscriptAsNewListButtonVisible;
            set => Notifier.SetProperty(ref _isAddFullTranscriptAsNewListButtonVisible, value);
        }

        public bool IsPinTranscriptButtonVisible
        {
            get => _isPinTranscriptButtonVisible;
            set => Notifier.SetProperty(ref _isPinTranscriptButtonVisible, value);
        }

        public bool IsTextSizeMenuVisible
        {
            get => _isTextSizeMenuVisible;
            set => Notifier.SetProperty(ref _isTextSizeMenuVisible, value);
        }

        public bool IsDepositionListVisible
        {
            get => _isDepositionListVisible;
            set => Notifier.SetProperty(ref _isDepositionListVisible, value);
        }

        public bool IsHighlighterListVisible
        {
            get => _isHighlighterListVisible;
            set => Notifier.SetProperty(ref _isHighlighterListVisible, value);
        }

        public bool IsShowHideColumnMenuVisible
        {
            get => _isShowHideColumnMenuVisible;
            set => Notifier.SetProperty(ref _isShowHideColumnMenuVisible, value);
        }

        public bool IsGoToFieldVisible
        {
            get => _isGoToFieldVisible;
            set
            {
                // When SetProperty returns false the setter stops, so the extra notifications
                // below are raised only when SetProperty reports success.
                if (!Notifier.SetProperty(ref _isGoToFieldVisible, value))
                {
                    return;
                }

                // IsGoToOrSearchFieldVisible has no setter of its own, so it must be announced
                // here or listeners would keep a stale value after the go-to field is toggled.
                OnPropertyChanged(nameof(IsGoToOrSearchFieldVisible));
                OnPropertyChanged(nameof(IsGoToFieldVisible));
            }
        }
        
        public bool IsSearchFieldVisible
        {
            get => _isSearchFieldVisible;
            set
            {
                // Same early return as the go-to setter: nothing further is raised when
                // SetProperty returns false.
                if (!Notifier.SetProperty(ref _isSearchFieldVisible, value))
                {
                    return;
                }

                // The derived property depends on this flag too, so both setters have to announce
                // it.
                OnPropertyChanged(nameof(IsGoToOrSearchFieldVisible));
                OnPropertyChanged(nameof(IsSearchFieldVisible));
            }
        }
        
        /// <summary>
        /// True when either field is visible: go-to false with search true gives true, and only
        /// both false gives false.
        /// </summary>
        public bool IsGoToOrSearchFieldVisible => IsGoToFieldVisible || IsSearchFieldVisible;

        public bool IsFindPreviousDefault
        {
            get => _isFindPreviousDefault;
            set => Notifier.SetProperty(ref _isFindPreviousDefault, value);
        }

        #endregion
    }
}
