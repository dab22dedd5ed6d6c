/*
 * Holds user interface preferences as notifying properties plus four observable lists for
 * workspaces, custom hotkeys, theme accents and customised accent colours, alongside a plain state
 * class for theme choice and main window placement. The constructor runs SetDefaults, which is
 * sealed so that constructor-time virtual call ends here; it builds six preset workspaces from
 * resources and makes the second one active. Changes to hardware acceleration and the graphics
 * backend raise dedicated events before their property-change notification. CopyTo fills the lists
 * first so the active workspace can be re-pointed at a matching entry in the destination's list,
 * while IsEquivalent compares only a subset of members.
 */
namespace OblaRo.Settings
{
    using System;
    using OblaRo.Collections;
    using OblaRo.Drawing;
    using OblaRo.Extensions;
    using OblaRo.Graphics.Rendering;
    using OblaRo.Models;
    using OblaRo.Themes;
    using System.Linq;

    public class UserInterfaceSettings : Settings<UserInterfaceSettings>
    {
        #region Events

        /// <summary>
        /// Raised by the IsHardwareAccelerationDisabled setter, only after SetProperty returns
        /// true.
        /// </summary>
        public event EventHandler? HardwareAccelerationChanged;
        
        public event EventHandler? GraphicsBackendChanged;

        #endregion
        #region Fields
        
        private float _uiScale = 1.0f;
        private bool _lockPanes;
        private bool _isHardwareAccelerationDisabled;
        private bool _resetUIHardwareAccelerationOnAppFocus;
        private bool _isWorkspaceToolbarVisible;
        private bool _isFullKeyboardNavigationEnabled;
        private bool _showOnlineHelpLinks;
        /// <summary>
        /// Starts empty rather than null; the setter keeps it that way by turning null into an
        /// empty string.
        /// </summary>
        private string _supportSiteUrl = "";
        private GlBackendRequest _graphicsBackend;

        #endregion
        #region Constructors
        
        public UserInterfaceSettings()
        {
            SetDefaults();
        }

        #endregion
        #region Methods
        
        public sealed override void SetDefaults()
        {
            // Six presets, each built from a resource filename and a resource display name with
            // WorkspacePresetKind.None.
            var workspaces = ReadOnlyArray.AsReadOnlyArray(
            [
                new Workspace(Properties.Resources.Workspace_Filename_AddMedia, Properties.Resources.Workspace_AddMedia, WorkspacePresetKind.None),
                new Workspace(Properties.Resources.Workspace_Filename_AnnotatePresent, Properties.Resources.Workspace_AnnotatePresent, WorkspacePresetKind.None),
                new Workspace(Properties.Resources.Workspace_Filename_BuildNotebooks, Properties.Resources.Workspace_BuildNotebooks, WorkspacePresetKind.None),
                new Workspace(Properties.Resources.Workspace_Filename_CreateEditDesignations, Properties.Resources.Workspace_CreateEditDesignations, WorkspacePresetKind.None),
                new Workspace(Properties.Resources.Workspace_Filename_LinkDocsToVideo, Properties.Resources.Workspace_LinkDocsToVideo, WorkspacePresetKind.None),
                new Workspace(Properties.Resources.Workspace_Filename_PresentDesignations, Properties.Resources.Workspace_PresentDesignations, WorkspacePresetKind.None)
            ]);

            // Index 1 makes the second preset active; ActiveWorkspace is a plain auto-property, so
            // this assignment raises no change notification.
            ActiveWorkspace = workspaces[1];
            Workspaces.SetItems(workspaces.ToReadOnly());
            CustomHotkeys.Clear();
            UIScale = 1.0f;
            IsHardwareAccelerationDisabled = false;
            ResetUIHardwareAccelerationOnAppFocus = false;
            IsWorkspaceToolbarVisible = true;
            IsFullKeyboardNavigationEnabled = false;
            ShowOnlineHelpLinks = true;
            SupportSiteUrl = "";
            GraphicsBackend = GlBackendRequest.Automatic;
            ThemeAccents.Clear();
            ThemeAccentCustomColors.Clear();
        }

        /// <summary>
        /// Workspaces, hotkeys, the active workspace, LockPanes,
        /// ResetUIHardwareAccelerationOnAppFocus and IsWorkspaceToolbarVisible play no part in this
        /// comparison.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not UserInterfaceSettings settings)
            {
                return false;
            }

            // The scale is compared through the IsEquivalent extension rather than exact float
            // equality.
            if (!settings.UIScale.IsEquivalent(UIScale))
            {
                return false;
            }

            if (settings.IsFullKeyboardNavigationEnabled != IsFullKeyboardNavigationEnabled)
            {
                return false;
            }

            if (settings.ShowOnlineHelpLinks != ShowOnlineHelpLinks)
            {
                return false;
            }

            // Because the setter turns null into an empty string, a null and an empty URL compare
            // as equal here.
            if (!string.Equals(settings.SupportSiteUrl, SupportSiteUrl, StringComparison.Ordinal))
            {
                return false;
            }

            if (settings.IsHardwareAccelerationDisabled != IsHardwareAccelerationDisabled)
            {
                return false;
            }

            if (settings.GraphicsBackend != GraphicsBackend)
            {
                return false;
            }

            // Both accent lists are compared in order, so the same accents in a different order
            // are not equivalent.
            if (!settings.ThemeAccents.ReadOnly.SequenceEqual(ThemeAccents.ReadOnly))
            {
                return false;
            }

            if (!settings.ThemeAccentCustomColors.ReadOnly.SequenceEqual(ThemeAccentCustomColors.ReadOnly))
            {
                return false;
            }
            
            return true;
        }

        public override void CopyTo(UserInterfaceSettings destination, bool deepCopy = false)
        {
            // With deepCopy the destination gets cloned workspaces and hotkeys; without it both
            // settings objects share the same item instances.
            destination.Workspaces.SetItems(deepCopy ? Workspaces.SelectClonesToReadOnly(deepCopy: true) : Workspaces.ReadOnly);
            destination.CustomHotkeys.SetItems(deepCopy ? CustomHotkeys.SelectClonesToReadOnly(deepCopy: true) : CustomHotkeys.ReadOnly);
            destination.LockPanes = LockPanes;
            destination.UIScale = UIScale;
            destination.IsHardwareAccelerationDisabled = IsHardwareAccelerationDisabled;
            destination.GraphicsBackend = GraphicsBackend;
            // Must follow the Workspaces copy: the active workspace becomes the first equivalent
            // entry in the destination's own list, else a clone or the same reference; a null
            // source stays null.
            destination.ActiveWorkspace = destination.Workspaces.FirstOrDefault(w => w.IsEquivalent(ActiveWorkspace)) ?? (deepCopy ? ActiveWorkspace?.Clone(deepCopy: true) : ActiveWorkspace);
            destination.ResetUIHardwareAccelerationOnAppFocus = ResetUIHardwareAccelerationOnAppFocus;
            destination.IsWorkspaceToolbarVisible = IsWorkspaceToolbarVisible;
            destination.IsFullKeyboardNavigationEnabled = IsFullKeyboardNavigationEnabled;
            destination.ShowOnlineHelpLinks = ShowOnlineHelpLinks;
            destination.SupportSiteUrl = SupportSiteUrl;
            // Accent lists are copied item by item without cloning, even when deepCopy is true.
            destination.ThemeAccents.SetItems(ThemeAccents.ReadOnly);
            destination.ThemeAccentCustomColors.SetItems(ThemeAccentCustomColors.ReadOnly);
        }
        
        #endregion
        #region Properties

        public bool LockPanes
        {
            get => _lockPanes;
            set => Notifier.SetProperty(ref _lockPanes, value);
        }

        /// <summary>
        /// Not backed by a field or Notifier, so listeners are not told when it changes.
        /// </summary>
        public Workspace? ActiveWorkspace { get; set; }

        public float UIScale
        {
            get => _uiScale;
            set
            {
                if (!Notifier.SetProperty(ref _uiScale, value))
                {
                    return;
                }

                // The inverse is derived from the scale, so it is announced here whenever the
                // scale changes.
                OnPropertyChanged(nameof(UIScaleInverse));
                OnPropertyChanged(nameof(UIScale));
            }
        }

        /// <summary>
        /// A scale of 2 gives 0.5; a scale equivalent to zero gives 1 instead of a division by
        /// zero.
        /// </summary>
        public float UIScaleInverse => UIScale.IsEquivalent(0f) ? 1f : 1f / UIScale;

        public bool IsHardwareAccelerationDisabled
        {
            get => _isHardwareAccelerationDisabled;
            set
            {
                if (!Notifier.SetProperty(ref _isHardwareAccelerationDisabled, value))
                {
                    return;
                }

                // Subscribers to the event run before property-change listeners and already see
                // the new value.
                HardwareAccelerationChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(IsHardwareAccelerationDisabled));
            }
        }

        public bool ResetUIHardwareAccelerationOnAppFocus
        {
            get => _resetUIHardwareAccelerationOnAppFocus;
            set => Notifier.SetProperty(ref _resetUIHardwareAccelerationOnAppFocus, value);
        }
        
        public GlBackendRequest GraphicsBackend
        {
            get => _graphicsBackend;
            set
            {
                if (!Notifier.SetProperty(ref _graphicsBackend, value))
                {
                    return;
                }

                // Same order as hardware acceleration: the dedicated event fires before the
                // property-change notification.
                GraphicsBackendChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(GraphicsBackend));
            }
        }

        public bool IsWorkspaceToolbarVisible
        {
            get => _isWorkspaceToolbarVisible;
            set => Notifier.SetProperty(ref _isWorkspaceToolbarVisible, value);
        }
        
        public bool ShowOnlineHelpLinks
        {
            get => _showOnlineHelpLinks;
            set => Notifier.SetProperty(ref _showOnlineHelpLinks, value);
        }

        public string SupportSiteUrl
        {
            get => _supportSiteUrl;
            // Null is stored as an empty string, so the getter never returns null.
            set => Notifier.SetProperty(ref _supportSiteUrl, value ?? "");
        }
        
        public bool IsFullKeyboardNavigationEnabled
        {
            get => _isFullKeyboardNavigationEnabled;
            set
            {
                if (!Notifier.SetProperty(ref _isFullKeyboardNavigationEnabled, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsFullKeyboardNavigationEnabled));
            }
        }

        public ObservableList<Workspace> Workspaces { get; } = [];

        public ObservableList<CommandHotkey> CustomHotkeys { get; } = [];

        /// <summary>
        /// The theme accents in effect.
        /// </summary>
        public ObservableList<ThemeAccent> ThemeAccents { get; } = [];

        /// <summary>
        /// The theme accents the user has customised.
        /// </summary>
        public ObservableList<ThemeAccent> ThemeAccentCustomColors { get; } = [];

        #endregion
    }

    /// <summary>
    /// Plain data with no change notification, defaults, copying or comparison, unlike the settings
    /// class above.
    /// </summary>
    public sealed class UserInterfaceState
    {
        #region Properties

        /// <summary>
        /// The identifier of the theme the user last chose.
        /// </summary>
        public string? ThemeId { get; set; }

        /// <summary>
        /// A custom theme accent the user has chosen, or <c>null</c> to use the active
        /// theme's accent.
        /// </summary>
        public Color? ThemeAccent { get; set; }

        /// <summary>
        /// Geometry and presentation of the main window as last left by the user.
        /// </summary>
        public WindowPlacement? MainWindow { get; set; }

        #endregion
    }
}
