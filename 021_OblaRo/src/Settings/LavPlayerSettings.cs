/*
 * Player settings that add one folder path for the lav libraries. The constructor calls the sealed
 * SetDefaults, which runs the base defaults and then builds the path for the current architecture.
 * CopyTo passes the path on after the base copy, but only into another LavPlayerSettings.
 */
using System;

using OblaRo.Collections;
using OblaRo.Media;

namespace OblaRo.Settings
{
    public class LavPlayerSettings : AudiovisualPlayerSettings
    {
        public LavPlayerSettings()
        {
            SetDefaults();
        }

        /// <inheritdoc />
        public sealed override void SetDefaults()
        {
            base.SetDefaults();
            // For an architecture name X this gives "./Libraries/lav-X/"; the trailing slash marks
            // it as a folder.
            LavPath = "./Libraries/lav-" + Globals.Platform.Runtime.GetArchitectureName(asIdentifier: true) + "/";
        }

        /// <inheritdoc />
        public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);
            // Other destination types get only what the base copy sets.
            if (destination is LavPlayerSettings c)
            {
                c.LavPath = LavPath;
            }
        }

        /// <inheritdoc />
        public override AudiovisualPlayerSettings CloneEmpty()
            => new LavPlayerSettings();

        #region Properties

        private string _lavPath;

        public string LavPath
        {
            get => _lavPath;
            set => Notifier.SetProperty(ref _lavPath, value);
        }

        #endregion
    }
}
