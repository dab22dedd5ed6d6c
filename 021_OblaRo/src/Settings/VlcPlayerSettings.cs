/*
 * Holds settings for a libVLC-based player: the library folder, decoder flags, extra arguments and
 * whether to share one libVLC instance. BuildOptions turns these into option strings in a fixed
 * order. No constructor is declared, so until SetDefaults is called LibVlcPath is null and every
 * flag is false except UseSharedLibVlcInstance, which its field sets to true. SetDefaults resets
 * only the base values and the path, so the flags and AdditionalArguments keep whatever they held.
 * CopyTo copies all seven of its own properties, but only into another VlcPlayerSettings.
 */
using System;
using System.Collections.Generic;

using OblaRo.Collections;
using OblaRo.Media;

namespace OblaRo.Settings
{
    public class VlcPlayerSettings : AudiovisualPlayerSettings
    {
        #region Defaults

        /// <inheritdoc />
        public override void SetDefaults()
        {
            base.SetDefaults();
            // For an architecture name X this gives "./libvlc-X/", which has no Libraries prefix,
            // unlike the ffmpeg paths.
            LibVlcPath = "./libvlc-" + Globals.Platform.Runtime.GetArchitectureName(asIdentifier: true) + "/";
        }

        /// <inheritdoc />
        public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);
            // Other destination types get only what the base copy sets.
            if (destination is VlcPlayerSettings c)
            {
                c.LibVlcPath = LibVlcPath;
                c.SkipH264LoopFilter = SkipH264LoopFilter;
                c.DisableErrorResilience = DisableErrorResilience;
                c.DisableDecoderBugWorkarounds = DisableDecoderBugWorkarounds;
                c.EnableFastDecoding = EnableFastDecoding;
                c.AdditionalArguments = AdditionalArguments;
                c.UseSharedLibVlcInstance = UseSharedLibVlcInstance;
            }
        }

        /// <inheritdoc />
        public override AudiovisualPlayerSettings CloneEmpty()
            => new VlcPlayerSettings();

        #endregion
        #region Utilities

        /// <summary>
        /// Builds the options in a fixed order: hardware decoder, loop filter, error resilience,
        /// bug workarounds, fast decoding, then the extra arguments. For example, with no hardware
        /// decoder, only SkipH264LoopFilter set and AdditionalArguments "--a  --b", it returns
        /// "--avcodec-hw=none", "--avcodec-skiploopfilter=4", "--avcodec-error-resilience=4",
        /// "--avcodec-workaround-bugs=1", "--a", "--b".
        /// </summary>
        public IReadOnlyArray<string> BuildOptions()
        {
            var options = new List<string>();

            // HardwareDecoder comes from the base class; null becomes "none", but an empty string
            // gives "--avcodec-hw=".
            string hwDecoder = this.HardwareDecoder ?? "none";
            options.Add("--avcodec-hw=" + hwDecoder);

            if (SkipH264LoopFilter)
                options.Add("--avcodec-skiploopfilter=4");

            // Exactly one of the two error-resilience values is always emitted, and the same holds
            // for bug workarounds below.
            if (DisableErrorResilience)
                options.Add("--avcodec-error-resilience=0");
            else
                options.Add("--avcodec-error-resilience=4");

            if (DisableDecoderBugWorkarounds)
                options.Add("--avcodec-workaround-bugs=0");
            else
                options.Add("--avcodec-workaround-bugs=1");

            if (EnableFastDecoding)
                options.Add("--avcodec-fast");

            string args = this.AdditionalArguments;
            if (!String.IsNullOrWhiteSpace(args))
            {
                // The text is split on plain spaces only, so runs of spaces are dropped, tabs stay
                // inside tokens, and a quoted value that contains spaces is broken into pieces.
                options.AddRange(args.Split([' '], StringSplitOptions.RemoveEmptyEntries));
            }

            return options.AsReadOnlyArray();
        }

        #endregion
        #region Properties

        private string _libVlcPath;
        public string LibVlcPath
        {
            get => _libVlcPath;
            set => Notifier.SetProperty(ref _libVlcPath, value);
        }

        private bool _skipH264LoopFilter;
        public bool SkipH264LoopFilter
        {
            get => _skipH264LoopFilter;
            set => Notifier.SetProperty(ref _skipH264LoopFilter, value);
        }

        private bool _disableErrorResilience;
        public bool DisableErrorResilience
        {
            get => _disableErrorResilience;
            set => Notifier.SetProperty(ref _disableErrorResilience, value);
        }

        private bool _disableDecoderBugWorkarounds;
        public bool DisableDecoderBugWorkarounds
        {
            get => _disableDecoderBugWorkarounds;
            set => Notifier.SetProperty(ref _disableDecoderBugWorkarounds, value);
        }

        private bool _enableFastDecoding;
        public bool EnableFastDecoding
        {
            get => _enableFastDecoding;
            set => Notifier.SetProperty(ref _enableFastDecoding, value);
        }

        private string _additionalArguments;
        public string AdditionalArguments
        {
            get => _additionalArguments;
            set => Notifier.SetProperty(ref _additionalArguments, value);
        }

        /// <summary>
        /// The field starts as true and SetDefaults never resets it.
        /// </summary>
        private bool _useSharedLibVlcInstance = true;
        public bool UseSharedLibVlcInstance
        {
            get => _useSharedLibVlcInstance;
            set => Notifier.SetProperty(ref _useSharedLibVlcInstance, value);
        }

        #endregion
    }
}
