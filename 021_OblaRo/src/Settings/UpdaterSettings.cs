/*
 * Keeps update-check preferences: a list of suppressed version strings, a release track and a flag
 * for checking at launch. The constructor applies SetDefaults, which clears the list and restores
 * the other two. CopyTo and IsEquivalent cover the same three members without calling a base
 * version.
 */
namespace OblaRo.Settings
{
    using System;
    using OblaRo.Collections;
    using OblaRo.Extensions;

    public class UpdaterSettings : Settings<UpdaterSettings>
    {
        #region Fields

        private string _releaseTrack;
        private bool _checkForUpdatesAtLaunch;

        #endregion
        #region Constructors
        
        public UpdaterSettings()
        {
            // SetDefaults is sealed below, so this virtual call from the constructor always runs
            // this class's version.
            SetDefaults();
        }

        #endregion
        #region Methods

        public sealed override void SetDefaults()
        {
            SuppressedUpdateVersions.Clear();
            CheckForUpdatesAtLaunch = true;
            ReleaseTrack = Constants.ReleaseTrackDefault;
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not UpdaterSettings settings)
            {
                return false;
            }

            // SequenceEqual is order-sensitive: lists holding the same versions in a different
            // order are not equivalent.
            if (!settings.SuppressedUpdateVersions.SequenceEqual(SuppressedUpdateVersions))
            {
                return false;
            }

            // String inequality in C# is ordinal and case-sensitive, so track names differing only
            // in case are not equivalent.
            if (settings.ReleaseTrack != ReleaseTrack)
            {
                return false;
            }

            if (settings.CheckForUpdatesAtLaunch != CheckForUpdatesAtLaunch)
            {
                return false;
            }

            return true;
        }

        public override void CopyTo(UpdaterSettings destination, bool deepCopy = false)
        {
            // The destination keeps its own list instance, which is get-only, and takes its items
            // from the source's read-only view.
            destination.SuppressedUpdateVersions.SetItems(SuppressedUpdateVersions.ReadOnly);
            destination.ReleaseTrack = ReleaseTrack;
            destination.CheckForUpdatesAtLaunch = CheckForUpdatesAtLaunch;
        }

        #endregion
        #region Properties

        /// <summary>
        /// Get-only and created empty, so callers change its contents but never replace the list
        /// itself.
        /// </summary>
        public ObservableList<string> SuppressedUpdateVersions { get; } = [];

        public bool CheckForUpdatesAtLaunch
        {
            get => _checkForUpdatesAtLaunch;
            set => Notifier.SetProperty(ref _checkForUpdatesAtLaunch, value);
        }

        public string ReleaseTrack
        {
            get => _releaseTrack;
            set => Notifier.SetProperty(ref _releaseTrack, value);
        }

        #endregion
    }
}
