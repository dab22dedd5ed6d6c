using OblaRo.Spatial;

namespace OblaRo.Media
{
    /// <summary>
    /// Metadata for a video stream.
    /// </summary>
    public interface IVideoStreamInfo : IAudiovisualStreamInfo
    {
        /// <summary>
        /// The codec used for encoding the stream.
        /// </summary>
        VideoCodec Codec { get; }

        /// <summary>
        /// The description of the codec.
        /// </summary>
        string CodecDescription { get; }

        /// <summary>
        /// The width of the video stream.
        /// </summary>
        int Width { get; }

        /// <summary>
        /// The height of the video stream.
        /// </summary>
        int Height { get; }

        /// <summary>
        /// The resolution of the video stream.
        /// </summary>
        SizeI Resolution { get; }

        /// <summary>
        /// The pixel format.
        /// </summary>
        string PixelFormat { get; }

        /// <summary>
        /// The aspect ratio (derived from the resolution).
        /// </summary>
        Aspect Aspect { get; }

        /// <summary>
        /// The aspect ratio of a pixel (as distinct from the aspect ratio of the resolution).
        /// </summary>
        /// <remarks>
        /// By convention a video stream's aspect ratio (as opposed to the resolution) assumes square pixels. However this is not always the case (e.g., Rec. 601). To get the aspect ratio for which the stream content is designed this property is used.
        /// </remarks>
        Aspect? SampleAspect { get; }

        /// <summary>
        /// The display aspect ratio — i.e., the ratio to use if maintaining the original aspect ratio of the content is desired.
        /// </summary>
        Aspect? DisplayAspect { get; }

        /// <summary>
        /// The average number of frames per second.
        /// </summary>
        FractionI AverageFramePerSecond { get; }

        /// <summary>
        /// The bitrate.
        /// </summary>
        int BitsPerSecond { get; }

        /// <summary>
        /// The number of degrees that the media is rotated (clockwise), which is present in some cell phone video files.
        /// </summary>
        float RotationDegreesClockwise { get; }

        /// <summary>
        /// Indicates whether the video is rotated. Could be one of 90 or 270 degrees, which indicates that the video is in portrait mode.
        /// </summary>
        bool IsOrientationRotated { get; }

        /// <summary>
        /// <c>true</c> if metadata is from an attached picture, <c>false</c> otherwise.
        /// </summary>
        /// <remarks>
        /// Attached pictures might be present, for example, in MP3 files as cover art.
        /// </remarks>
        bool IsAttachedPicture { get;  }
    }
}
