/*
 * Holds the settings for an encoder that runs an ffmpeg executable: the path to that executable
 * and a list of named encoding presets. The constructor calls SetDefaults, which runs the base
 * defaults, builds a relative path for the current architecture and fills the preset list.
 * Validate first checks the path as given, then checks it again under the install folder. CopyTo
 * copies the path after the base copy, but only when the destination is of this type. Each preset
 * property builds a new object on every read, so changing one instance leaves the others
 * unchanged.
 */
using System;
using System.IO;

using OblaRo.IO;
using OblaRo.Media;

namespace OblaRo.Settings
{
    public class FFmpegEncoderSettings : AudiovisualEncoderSettings
    {
        public FFmpegEncoderSettings()
        {
            // SetDefaults is sealed here, so this call runs the version below.
            SetDefaults();
        }

        /// <inheritdoc />
        public sealed override void SetDefaults()
        {
            base.SetDefaults();
            // For an architecture name X this gives "./Libraries/ffmpeg-X/ffmpeg", with no
            // extension added.
            FFmpegPath = "./Libraries/ffmpeg-" + Globals.Platform.Runtime.GetArchitectureName(asIdentifier: true) + "/ffmpeg";
            // The presets keep this order, so H.264 comes first and matches the initial
            // EncodingParameters; each getter returns a new instance.
            EncodingParameterOptions.SetItems(
            [
                Option.Create("MPEG-4 - H.264/AVC", Mpeg4Video_H264),
                Option.Create("MPEG-4 - H.265/HEVC", Mpeg4Video_H265),
                Option.Create("MPEG-1", Mpeg1Video),
                Option.Create("Windows Media Video", WMV)
            ]);
        }

        /// <inheritdoc />
        public override bool Validate(IFileManager fileManager)
        {
            var path = FFmpegPath;
            // A null, empty or whitespace-only path fails here without touching the file system.
            if (String.IsNullOrWhiteSpace(path))
                return false;

            if (fileManager.IsFile(path))
                return true;
            
            // Relative paths are tried against the install folder, so "./Libraries/..." under
            // "/opt/app" becomes "/opt/app/./Libraries/..."; Path.Combine returns an absolute path
            // unchanged, so such a path is simply checked again.
            var runtimePath = Path.Combine(fileManager.Paths.InstallFolder, path);
            return fileManager.IsFile(runtimePath);
        }

        /// <inheritdoc />
        public override void CopyTo(AudiovisualEncoderSettings destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);
            // Other destination types get only what the base copy sets.
            if (destination is FFmpegEncoderSettings ffExtracter)
            {
                ffExtracter.FFmpegPath = FFmpegPath;
            }
        }

        /// <inheritdoc />
        public override AudiovisualEncoderSettings CloneEmpty()
            => new FFmpegEncoderSettings();

        #region Properties

        /// <summary>The encoding presets offered; SetDefaults fills it.</summary>
        public Options<AudiovisualEncodingParameters> EncodingParameterOptions { get; } = [];

        /// <summary>The parameters an encode runs with; MPEG-4 H.264, the first preset, until set.</summary>
        public AudiovisualEncodingParameters EncodingParameters { get; set; } = Mpeg4Video_H264;

        private string _ffmpegPath;
        public string FFmpegPath
        {
            get => _ffmpegPath;
            set => Notifier.SetProperty(ref _ffmpegPath, value);
        }

        #endregion
        #region STATIC

        #region Encoding Parameters

        public static AudiovisualEncodingParameters Mpeg4Audio_Aac => new AudiovisualEncodingParameters
        {
            Format = AudiovisualFileFormat.Mpeg4Audio,
            AudioEncoding = AudioCodec.Aac,
            VideoEncoding = VideoCodec.H264
        };

        /// <summary>
        /// Every read builds a new object, so EncodingParameters and the preset list entry are
        /// separate instances.
        /// </summary>
        public static AudiovisualEncodingParameters Mpeg4Video_H264 => new AudiovisualEncodingParameters
        {
            Format = AudiovisualFileFormat.Mpeg4Video,
            AudioEncoding = AudioCodec.Aac,
            VideoEncoding = VideoCodec.H264
        };

        public static AudiovisualEncodingParameters Mpeg4Video_H265 => new AudiovisualEncodingParameters
        {
            Format = AudiovisualFileFormat.Mpeg4Video,
            AudioEncoding = AudioCodec.Aac,
            VideoEncoding = VideoCodec.H265
        };

        public static AudiovisualEncodingParameters Mpeg1Video => new AudiovisualEncodingParameters
        {
            Format = AudiovisualFileFormat.Mpeg1Video,
            AudioEncoding = AudioCodec.Mp3,
            VideoEncoding = VideoCodec.Mpeg1
        };

        public static AudiovisualEncodingParameters WMV => new AudiovisualEncodingParameters
        {
            Format = AudiovisualFileFormat.Wmv,
            AudioEncoding = AudioCodec.Wma,
            VideoEncoding = VideoCodec.Wmv
        };

        #endregion

        #endregion
    }
}
