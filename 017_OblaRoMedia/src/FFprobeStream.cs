/*
 * Models one stream entry from ffprobe JSON output and turns it into a video or audio stream info
 * object. Numeric fields that arrive as text are parsed with the invariant culture, and a target
 * property is assigned only when parsing succeeds. ToAudiovisualStreamInfo picks the converter by
 * codec_type, and any other stream type yields null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Media
{
    public class FFprobeStream
    {
        public IAudiovisualStreamInfo ToAudiovisualStreamInfo()
        {
            if (IsVideo) return ToVideoStreamInfo();
            if (IsAudio) return ToAudioStreamInfo();
            return null;
        }

        private VideoStreamInfo ToVideoStreamInfo()
        {
            if (!IsVideo)
                return null;
            var rawStreamInfo = new VideoStreamInfo
            {
                CodecDescription = CodecLongName,
                Codec = FFmpegCodecNames.ToVideoCodec(CodecName)
            };
            // GIF streams get this fixed description in place of whatever ffprobe reported.
            if (CodecName == "gif")
                rawStreamInfo.CodecDescription = "Graphics Interchange Format (GIF)";
            rawStreamInfo.PixelFormat = PixelFormat?.ToUpper();
            rawStreamInfo.Index = Index;
            // Duration is in seconds, for example "12.5" becomes 12500 ms. Zero or negative values
            // are skipped, so Duration stays unset.
            if (float.TryParse(Duration, NumberStyles.Any, CultureInfo.InvariantCulture, out float durationValue) && durationValue > 0)
                rawStreamInfo.Duration = TimeSpan.FromMilliseconds((double)durationValue * 1000);
            // A start time of zero or below is still kept, unlike duration.
            if (float.TryParse(StartTime, NumberStyles.Any, CultureInfo.InvariantCulture, out float startTimeValue))
                rawStreamInfo.StartTime = TimeSpan.FromMilliseconds((double)startTimeValue * 1000);
            // A bit rate above int range fails to parse and leaves BitsPerSecond unset.
            if (int.TryParse(BitsPerSecond, NumberStyles.Any, CultureInfo.InvariantCulture, out int bitsPerSecondValue))
                rawStreamInfo.BitsPerSecond = bitsPerSecondValue;
            if (FractionI.TryParse(AverageFramesPerSecond, out FractionI fpsFrac))
                rawStreamInfo.AverageFramePerSecond = fpsFrac;
            // A missing disposition object yields false.
            rawStreamInfo.IsAttachedPicture = Disposition?.AttachedPicture == 1;
            if (Aspect.TryParse(SampleAspectRatio, out Aspect sampleAR))
                rawStreamInfo.SampleAspect = sampleAR;
            if (Aspect.TryParse(DisplayAspectRatio, out Aspect displayAR))
                rawStreamInfo.DisplayAspect = displayAR;
            if (SideDataList != null || Tags != null)
            {
                // A nonzero side-data rotation wins and is negated. For example, side data of -90
                // gives 90 degrees clockwise. The rotate tag is used as-is only when no side-data
                // entry has a rotation.
                float rotation = SideDataList?.Where(d => d.Rotation != 0)?.FirstOrDefault()?.Rotation ?? 0;
                // A missing or unparsable tag leaves rotateTag at 0, so it is ignored.
                float.TryParse(Tags?.Rotate ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out float rotateTag);
                if (rotation != 0)
                    rawStreamInfo.RotationDegreesClockwise = -rotation;
                else if (rotateTag != 0)
                    rawStreamInfo.RotationDegreesClockwise = rotateTag;
            }
            int width = Width, height = Height;
            // When the orientation is rotated, the dimensions are swapped. For example, 1920×1080
            // becomes Width 1080 and Height 1920.
            if (rawStreamInfo.IsOrientationRotated) (width, height) = (height, width);
            rawStreamInfo.Width = width;
            rawStreamInfo.Height = height;
            return rawStreamInfo;
        }

        private AudioStreamInfo ToAudioStreamInfo()
        {
            if (!IsAudio)
                return null;
            var rawStreamInfo = new AudioStreamInfo
            {
                Codec = FFmpegCodecNames.ToAudioCodec(CodecName)
            };
            rawStreamInfo.CodecDescription = CodecLongName;
            rawStreamInfo.Index = Index;
            // Uses double with the culture-only overload, not float with NumberStyles.Any as in
            // the video path. Non-positive durations are again skipped.
            if (double.TryParse(Duration, CultureInfo.InvariantCulture, out double durationValue) && durationValue > 0)
                rawStreamInfo.Duration = TimeSpan.FromMilliseconds(durationValue * 1000);
            if (double.TryParse(StartTime, CultureInfo.InvariantCulture, out double startTimeValue))
                rawStreamInfo.StartTime = TimeSpan.FromMilliseconds(startTimeValue * 1000);
            if (int.TryParse(BitsPerSecond, CultureInfo.InvariantCulture, out int bitsPerSecondValue))
                rawStreamInfo.BitsPerSecond = bitsPerSecondValue;
            if (int.TryParse(SamplesPerSecond, CultureInfo.InvariantCulture, out int samplesPerSecondValue))
                rawStreamInfo.SamplesPerSecond = samplesPerSecondValue;
            // Copied directly, so a missing channels field gives 0.
            rawStreamInfo.Channels = Channels;
            return rawStreamInfo;
        }

        /// <summary>
        /// Exact, case-sensitive match on codec_type. A stream that is neither video nor audio
        /// converts to null.
        /// </summary>
        public bool IsVideo => CodecType == "video";

        public bool IsAudio => CodecType == "audio";

        [JsonPropertyName("index")]
        public int Index { get; set; }

        [JsonPropertyName("codec_name")]
        public string CodecName { get; set; }

        [JsonPropertyName("codec_long_name")]
        public string CodecLongName { get; set; }

        [JsonPropertyName("codec_type")]
        public string CodecType { get; set; }

        /// <summary>
        /// Kept as text and parsed only during conversion, where failures are tolerated.
        /// </summary>
        [JsonPropertyName("start_time")]
        public string StartTime { get; set; }

        [JsonPropertyName("duration")]
        public string Duration { get; set; }

        /// <summary>
        /// Stays 0 when the JSON omits it, as for audio streams.
        /// </summary>
        [JsonPropertyName("width")]
        public int Width { get; set; }

        [JsonPropertyName("height")]
        public int Height { get; set; }

        [JsonPropertyName("pix_fmt")]
        public string PixelFormat { get; set; }

        [JsonPropertyName("avg_frame_rate")]
        public string AverageFramesPerSecond { get; set; }

        [JsonPropertyName("bit_rate")]
        public string BitsPerSecond { get; set; }

        [JsonPropertyName("sample_rate")]
        public string SamplesPerSecond { get; set; }

        [JsonPropertyName("channels")]
        public int Channels { get; set; }

        [JsonPropertyName("sample_aspect_ratio")]
        public string SampleAspectRatio { get; set; }

        [JsonPropertyName("display_aspect_ratio")]
        public string DisplayAspectRatio { get; set; }

        /// <summary>
        /// Tags, side data and disposition may be absent, and the converter null-checks each one.
        /// </summary>
        [JsonPropertyName("tags")]
        public FFprobeStreamTags Tags { get; set; }

        [JsonPropertyName("side_data_list")]
        public FFprobeStreamSideData[] SideDataList { get; set; }

        [JsonPropertyName("disposition")]
        public FFprobeStreamDisposition Disposition { get; set; }
    }
}
