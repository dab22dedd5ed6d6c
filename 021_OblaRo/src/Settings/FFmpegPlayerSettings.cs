/*
 * Holds settings for an ffmpeg-based player: the shared-library folder, video and audio block
 * caches, decoding and rendering flags, sample buffering and audio output. The constructor calls
 * SetDefaults, which resets the base values first and then every property declared here, and
 * empties the hardware decoder, video renderer and audio renderer option lists along with their
 * selections. CopyTo copies all fourteen of its own properties after the base copy, but only into
 * another FFmpegPlayerSettings. Every setter goes through Notifier.SetProperty. A new property
 * needs a line in SetDefaults and in CopyTo, or it will keep an unset value after a reset or be
 * lost when copied.
 */
using System;

using OblaRo.Collections;
using OblaRo.Media;

namespace OblaRo.Settings
{
    public class FFmpegPlayerSettings : AudiovisualPlayerSettings
    {
        public FFmpegPlayerSettings()
        {
            // SetDefaults is sealed, so this call runs the version below.
            SetDefaults();
        }

        /// <inheritdoc />
        public sealed override void SetDefaults()
        {
            // The base defaults run first, so the values below win wherever a name overlaps.
            base.SetDefaults();

            // Unlike the other player paths, this folder has no architecture suffix and no
            // Libraries prefix.
            FFmpegSharedPath = "./ffmpeg-shared/";
            VideoBlockCache = 8;
            AudioBlockCache = 192;
            UseParallelizedDecoding = false;
            UseParallelizedRendering = false;
            IsFastDecodingEnabled = false;
            IsLowDelayDecodingEnabled = false;
            IsAudioSyncEnabled = true;
            MaxResolution = 0;
            SkipH264LoopFilter = true;
            SampleBufferCount = 64;
            SampleBufferDuration = 200;
            
            // These option lists and their selections belong to the base class; after defaults
            // each list is empty and nothing is selected.
            HardwareDecoderOptions.Clear();
            HardwareDecoder = null;

            VideoRendererOptions.Clear();
            VideoRenderer = null;

            AudioRendererOptions.Clear();
            AudioRenderer = null;
            // A null AudioOutput is the reset state; CopyTo passes it on as it is.
            AudioOutput = null;
            EnableAudioDiagnosticLogging = false;
        }

        /// <inheritdoc />
        public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
        {
            // All fields here are strings, bools or numbers, so deepCopy changes nothing in the
            // copy below.
            base.CopyTo(destination, deepCopy);
            // Other destination types get only what the base copy sets.
            if (destination is FFmpegPlayerSettings ffSettings)
            {
                ffSettings.FFmpegSharedPath = FFmpegSharedPath;
                ffSettings.SkipH264LoopFilter = SkipH264LoopFilter;
                ffSettings.VideoBlockCache = VideoBlockCache;
                ffSettings.AudioBlockCache = AudioBlockCache;
                ffSettings.UseParallelizedDecoding = UseParallelizedDecoding;
                ffSettings.UseParallelizedRendering = UseParallelizedRendering;
                ffSettings.MaxResolution = MaxResolution;
                ffSettings.IsFastDecodingEnabled = IsFastDecodingEnabled;
                ffSettings.IsAudioSyncEnabled = IsAudioSyncEnabled;
                ffSettings.IsLowDelayDecodingEnabled = IsLowDelayDecodingEnabled;
                ffSettings.SampleBufferCount = SampleBufferCount;
                ffSettings.SampleBufferDuration = SampleBufferDuration;
                // HardwareDecoder, VideoRenderer and AudioRenderer are not set here; only the base
                // copy can carry them over.
                ffSettings.AudioOutput = AudioOutput;
                ffSettings.EnableAudioDiagnosticLogging = EnableAudioDiagnosticLogging;
            }
        }

        /// <inheritdoc />
        public override AudiovisualPlayerSettings CloneEmpty()
            => new FFmpegPlayerSettings();

        #region Properties

        private string _ffMpegSharedPath;
        public string FFmpegSharedPath
        {
            get => _ffMpegSharedPath;
            set => Notifier.SetProperty(ref _ffMpegSharedPath, value);
        }

        private bool _skipH264LoopFilter;
        public bool SkipH264LoopFilter
        {
            get => _skipH264LoopFilter;
            set => Notifier.SetProperty(ref _skipH264LoopFilter, value);
        }

        /// <summary>
        /// SetDefaults gives 8 for video and 192 for audio.
        /// </summary>
        private int _videoBlockCache;
        public int VideoBlockCache
        {
            get => _videoBlockCache;
            set => Notifier.SetProperty(ref _videoBlockCache, value);
        }

        private int _audioBlockCache;
        public int AudioBlockCache
        {
            get => _audioBlockCache;
            set => Notifier.SetProperty(ref _audioBlockCache, value);
        }

        /// <summary>
        /// SetDefaults gives 64 buffers with a duration value of 200.
        /// </summary>
        private int _sampleBufferCount;
        public int SampleBufferCount
        {
            get => _sampleBufferCount;
            set => Notifier.SetProperty(ref _sampleBufferCount, value);
        }

        private int _sampleBufferDuration;
        public int SampleBufferDuration
        {
            get => _sampleBufferDuration;
            set => Notifier.SetProperty(ref _sampleBufferDuration, value);
        }

        private bool _useParallelizedDecoding;
        public bool UseParallelizedDecoding
        {
            get => _useParallelizedDecoding;
            set => Notifier.SetProperty(ref _useParallelizedDecoding, value);
        }

        private bool _useParallelizedRendering;
        public bool UseParallelizedRendering
        {
            get => _useParallelizedRendering;
            set => Notifier.SetProperty(ref _useParallelizedRendering, value);
        }

        /// <summary>
        /// This is the only flag that SetDefaults sets to true.
        /// </summary>
        private bool _isAudioSyncEnabled;
        public bool IsAudioSyncEnabled
        {
            get => _isAudioSyncEnabled;
            set => Notifier.SetProperty(ref _isAudioSyncEnabled, value);
        }

        private bool _isFastDecodingEnabled;
        public bool IsFastDecodingEnabled
        {
            get => _isFastDecodingEnabled;
            set => Notifier.SetProperty(ref _isFastDecodingEnabled, value);
        }

        private bool _isLowDelayDecodingEnabled;
        public bool IsLowDelayDecodingEnabled
        {
            get => _isLowDelayDecodingEnabled;
            set => Notifier.SetProperty(ref _isLowDelayDecodingEnabled, value);
        }

        private float _maxResolution;
        public float MaxResolution
        {
            get => _maxResolution;
            set => Notifier.SetProperty(ref _maxResolution, value);
        }

        private string _audioOutput;
        public string AudioOutput
        {
            get => _audioOutput;
            set => Notifier.SetProperty(ref _audioOutput, value);
        }

        private bool _enableAudioDiagnosticLogging;
        public bool EnableAudioDiagnosticLogging
        {
            get => _enableAudioDiagnosticLogging;
            set => Notifier.SetProperty(ref _enableAudioDiagnosticLogging, value);
        }

        #endregion
    }
}
