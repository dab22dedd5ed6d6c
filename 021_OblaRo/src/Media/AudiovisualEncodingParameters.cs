/*
 * Holds the codec, container format and quality settings for an audiovisual render, and derives
 * output frame sizes from them. GetScaledResolution and GetDefaultResolution turn VideoAspect and
 * VideoMaxLines into an even width and height. The SetDefault methods fill sample rates, bit rates
 * and frame rate from fixed values keyed by codec and line count. Serialization goes through the
 * fields registered in FillSerializableFields, which uses DictionaryDataObjectExtensions to move
 * Options to and from an IDataObject.
 */
using System;
using System.Collections.Generic;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Media
{
    /// <summary>
    /// Defines parameter values used by ffmpeg in rendering an audiovisual file.
    /// </summary>
    public class AudiovisualEncodingParameters : SerializableObject<AudiovisualEncodingParameters>
    {
        public const int AudioSamplesPerSecond_48kHz = 48000;
        public const int AudioSamplesPerSecond_44_1kHz = 44100;
        public const int AudioBitsPerSecond_224kbps = 224000;
        public const int AudioBitsPerSecond_705_6kbps = 705600;
        public const int VideoBitsPerSecond_h264_480p = 1024000;
        public const int VideoBitsPerSecond_h264_720p = 2048000;
        public const int VideoBitsPerSecond_h264_1080p = 4096000;
        public const int VideoLines_1080p = 1080;
        public const int VideoLines_720p = 720;
        public const int VideoLines_480p = 480;
        public const int VideoLines_360p = 360;

        public AudiovisualEncodingParameters() : base(default(DataObjectType)) {
        }

        public AudioCodec AudioEncoding { get; set; }
        public VideoCodec VideoEncoding { get; set; }
        public AudiovisualFileFormat Format { get; set; }

        // These fields may be left null to use ffmpeg defaults and recommendations
        private int? audioBitsPerSecond = null;
        private int? audioSamplesPerSecond = null;
        private int? audioChannels = null;
        private int? videoBitsPerSecond = null;
        private FractionI? videoFramesPerSecond = null;
        private int? videoMaxLines = null;

        public int? AudioBitsPerSecond { get => audioBitsPerSecond; set => audioBitsPerSecond = value; }
        public int? AudioSamplesPerSecond { get => audioSamplesPerSecond; set => audioSamplesPerSecond = value; }
        public int? AudioChannels { get => audioChannels; set => audioChannels = value; }
        public int? VideoBitsPerSecond { get => videoBitsPerSecond; set => videoBitsPerSecond = value; }
        public FractionI? VideoFramesPerSecond { get => videoFramesPerSecond; set => videoFramesPerSecond = value; }
        public int? VideoMaxLines { get => videoMaxLines; set => videoMaxLines = value; }
        public Aspect VideoAspect { get; set; } = Aspect.Empty;
        /// <summary>
        /// Get-only: deserialization clears and refills this same dictionary instead of replacing
        /// it.
        /// </summary>
        public IDictionary<string, string> Options { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns sourceSize unchanged only when there is no VideoMaxLines and either no target
        /// aspect or one equivalent to the source's. Otherwise the width comes from the target
        /// aspect, or the source aspect when none is set. The height is VideoMaxLines, or the
        /// source height when that is unset, so VideoMaxLines can also enlarge a shorter source.
        /// </summary>
        public SizeI GetScaledResolution(SizeI sourceSize) {
            var aspect = VideoAspect;
            if (aspect.IsEmpty || aspect.Ratio.IsEquivalent(sourceSize.Aspect.Ratio)) {
                if (!VideoMaxLines.HasValue) {
                    return sourceSize;
                }
            }

            // The aspect ratio times the height gives the width: a 16:9 aspect with VideoMaxLines
            // 720 gives 1280 × 720, and a 4:3 aspect with 1080 lines gives 1440 × 1080.
            var width = aspect.IsEmpty ? sourceSize.Aspect.Ratio : aspect.Ratio;
            var height = VideoMaxLines.HasValue ? VideoMaxLines.Value : sourceSize.Height;
            var resw = (width * height).ToInt32();
            // An odd width or height is raised by one, so both come out even; a height of 1081,
            // for example, becomes 1082.
            if (resw.IsOdd()) {
                resw++;
            }
            if (height.IsOdd()) {
                height++;
            }
            return new SizeI(resw, height);
        }

        /// <summary>
        /// Needs no source size: the height is VideoMaxLines or 1080, the width is VideoAspect's
        /// ratio times that height, and both are made even; 16:9 with no VideoMaxLines gives 1920 ×
        /// 1080.
        /// </summary>
        public SizeI GetDefaultResolution() {
            var width = VideoAspect.Ratio;
            var height = VideoMaxLines ?? VideoLines_1080p;
            var resw = (width * height).ToInt32();
            if (resw.IsOdd()) {
                resw++;
            }
            if (height.IsOdd()) {
                height++;
            }
            return new SizeI(resw, height);
        }

        /// <summary>
        /// The first group of codecs gets 48 kHz at 224 kbps, and PCM 24-bit little-endian gets
        /// 44.1 kHz at 705.6 kbps. Any other value leaves both fields as they were. AudioEncoding
        /// itself is not assigned here.
        /// </summary>
        public void SetDefaultAudioQuality(AudioCodec encoding)
        {
            switch (encoding) {
                case AudioCodec.Auto:
                case AudioCodec.AAC:
                case AudioCodec.WindowsMediaAudioPro:
                case AudioCodec.FDK_AAC:
                case AudioCodec.WindowsMediaAudio:
                case AudioCodec.ProRes:
                case AudioCodec.MP3:
                case AudioCodec.Opus:
                    AudioSamplesPerSecond = AudioSamplesPerSecond_48kHz;
                    AudioBitsPerSecond = AudioBitsPerSecond_224kbps;
                    break;
                case AudioCodec.PCM_24BitLittleEndian:
                    AudioSamplesPerSecond = AudioSamplesPerSecond_44_1kHz;
                    AudioBitsPerSecond = AudioBitsPerSecond_705_6kbps;
                    break;
            }
        }

        /// <summary>
        /// For the listed codecs, sets the NTSC frame rate and a bit-rate tier chosen by lines, and
        /// stores lines in VideoMaxLines only when setMaxLines is true. Other codecs keep their
        /// current quality fields, but VideoEncoding is assigned in every case.
        /// </summary>
        public void SetDefaultVideoQuality(VideoCodec encoding, int lines, bool setMaxLines = false)
        {
            switch (encoding) {
                case VideoCodec.WindowsMediaVideo:
                case VideoCodec.Auto:
                case VideoCodec.H264:
                case VideoCodec.H265:
                case VideoCodec.ProRes4444:
                case VideoCodec.ProResXq:
                case VideoCodec.ProResHq:
                case VideoCodec.ProResStandard:
                case VideoCodec.ProRes:
                    if (setMaxLines)
                        VideoMaxLines = lines;
                    VideoFramesPerSecond = FrameRates.Ntsc;
                    // The thresholds are lower bounds: 1080 lines or more take the 1080p rate, 720
                    // to 1079 the 720p rate (900 lands here), and anything below 720 the 480p
                    // rate.
                    if (lines >= VideoLines_1080p) {
                        VideoBitsPerSecond = VideoBitsPerSecond_h264_1080p;
                    } else if (lines >= VideoLines_720p) {
                        VideoBitsPerSecond = VideoBitsPerSecond_h264_720p;
                    } else {
                        VideoBitsPerSecond = VideoBitsPerSecond_h264_480p;
                    }
                    break;

            }
            VideoEncoding = encoding;
        }

        /// <summary>
        /// Equal only for another AudiovisualEncodingParameters with the same audio codec, video
        /// codec, format and VideoMaxLines. Bit rates, sample rates, channels, frame rate, aspect
        /// and Options are ignored, and tolerance is not used.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is AudiovisualEncodingParameters aep) {
                if (AudioEncoding != aep.AudioEncoding ||
                    VideoEncoding != aep.VideoEncoding ||
                    Format != aep.Format) {
                    return false;
                }
                // A nullable comparison: two unset values count as equal, while an unset value
                // against any number does not.
                if (VideoMaxLines != aep.VideoMaxLines) {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers a name, getter and setter for each of the eleven public properties, after the
        /// base fields, so the serializer can read and restore them.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<AudiovisualEncodingParameters>()
                .Add(nameof(AudioEncoding), r => r.AudioEncoding, (r, v) => r.AudioEncoding = v)
                .Add(nameof(VideoEncoding), r => r.VideoEncoding, (r, v) => r.VideoEncoding = v)
                .Add(nameof(Format), r => r.Format, (r, v) => r.Format = v)
                .Add(nameof(AudioBitsPerSecond), r => r.AudioBitsPerSecond, (r, v) => r.AudioBitsPerSecond = v)
                .Add(nameof(AudioSamplesPerSecond), r => r.AudioSamplesPerSecond, (r, v) => r.AudioSamplesPerSecond = v)
                .Add(nameof(AudioChannels), r => r.AudioChannels, (r, v) => r.AudioChannels = v)
                .Add(nameof(VideoBitsPerSecond), r => r.VideoBitsPerSecond, (r, v) => r.VideoBitsPerSecond = v)
                .Add(nameof(VideoFramesPerSecond), r => r.VideoFramesPerSecond, (r, v) => r.VideoFramesPerSecond = v)
                .Add(nameof(VideoMaxLines), r => r.VideoMaxLines, (r, v) => r.VideoMaxLines = v)
                .Add(nameof(VideoAspect), r => r.VideoAspect, (r, v) => r.VideoAspect = v)
                .Add(nameof(Options), r => r.Options?.ToDataObject(), (r, v) => {
                    // Clearing first makes the stored set replace the existing options rather than
                    // merge into them; a null stored value leaves Options empty.
                    r.Options.Clear();
                    if (v == null)
                        return;
                    v.CopyTo(r.Options);
                });
        }
    }

    public static class DictionaryDataObjectExtensions {
        public static IDataObject ToDataObject(this IDictionary<string, string> d) {
            var result = new DataObject();
            foreach(var entry in d) {
                result.Set(entry.Key,entry.Value);
            }
            return result;
        }

        /// <summary>
        /// Copies only values that TryGetString can read as strings and skips the rest. Existing
        /// keys are overwritten, and keys missing from d stay in the dictionary.
        /// </summary>
        public static void CopyTo(this IDataObject d, IDictionary<string,string> dictionary) {
            foreach(var entry in d.Values) {
                if (entry.Value.TryGetString(out string value))
                {
                    if (!dictionary.ContainsKey(entry.Key))
                    {
                        dictionary.Add(entry.Key, value);
                    }
                    else
                    {
                        dictionary[entry.Key] = value;
                    }
                }
            }
		}
    }
}
