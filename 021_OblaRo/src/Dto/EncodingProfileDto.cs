using System.Xml.Serialization;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Spatial;

namespace OblaRo.Dto;

/// <summary>
/// Transfer object for representing an <see cref="EncodingProfile"/> object.
/// </summary>
[XmlType("EncodingProfile")]
public class EncodingProfileDto : DataTransferObject
{
    /// <summary>
    /// Initializes a <see cref="EncodingProfileDto"/> instance.
    /// </summary>
    public EncodingProfileDto()
    {
    }
    
    /// <summary>
    /// Initializes a <see cref="EncodingProfileDto"/> instance from the given encoding profile.
    /// </summary>
    /// <param name="p">The encoding profile.</param>
    public EncodingProfileDto(EncodingProfile p)
    {
        Name = p.Name;
        Resolution = Dto.Create(p.Resolution);
        // The frame rate travels as text so FractionI.TryParse can read it back; a value that
        // fails to parse makes TryCreate return false.
        FrameRate = p.FrameRate.ToString();
        // The video codec and bit rate may be absent; TryCreate turns a missing value into null
        // instead of refusing the profile.
        VideoCodec = Dto.Create(p.VideoCodec);
        VideoBitsPerSecond = Dto.Create(p.VideoBitsPerSecond);
        AudioCodec = Dto.Create(p.AudioCodec);
        AudioBitsPerSecond = Dto.Create(p.AudioBitsPerSecond);
        AudioSamplesPerSecond = Dto.Create(p.AudioSamplesPerSecond);
        AudioChannels = Dto.Create(p.AudioChannels);
        FileExtension = p.FileExtension;
    }

    /// <summary>
    /// Tries to create an <see cref="EncodingProfile"/> instance from this transfer
    /// object.
    /// </summary>
    /// <param name="profile">The profile instance.</param>
    /// <returns><c>true</c> if the profile was created; otherwise, <c>false</c>.</returns>
     public bool TryCreate(out EncodingProfile? profile)
    {
        // Assigned first so every early return leaves the out value null.
        profile = null;

        // make sure we got all the necessary fundamental data
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(FileExtension)
            || !Resolution.TryGetValue(out SizeI resolution) || !FractionI.TryParse(FrameRate, out FractionI fr)
            || !AudioCodec.TryGetValue(out AudioCodec audioCodec) || !AudioBitsPerSecond.TryGetValue(out int audioBitsPerSecond)
            || !AudioSamplesPerSecond.TryGetValue(out int audioSamplesPerSecond)
            || !AudioChannels.TryGetValue(out int audioChannels))
        {
            // One missing or unreadable required field is enough to reject the whole set, so
            // partial profiles are never built.
            return false;
        }

        // the video codec and the video bit rate are optional
        EncodingProfile p = new()
        {
            Name = Name,
            Resolution = resolution,
            FrameRate = fr,
            VideoCodec = VideoCodec.TryGetValue(out VideoCodec v) ? v : null,
            VideoBitsPerSecond = VideoBitsPerSecond.TryGetValue(out int videoBitsPerSecond) ? videoBitsPerSecond : null,
            AudioCodec = audioCodec,
            AudioBitsPerSecond = audioBitsPerSecond,
            AudioSamplesPerSecond = audioSamplesPerSecond,
            AudioChannels = audioChannels,
            FileExtension = FileExtension
        };

        // Holding every field does not make a usable profile: TryValidate may still reject it, and
        // the error text is dropped, so callers only see false.
        if (!p.TryValidate(out string? validationError))
        {
            return false;
        }
        
        // The out value stays null on every failing path; it is set only after both the field
        // checks and TryValidate succeed.
        profile = p;
        
        return true;
    }

    /// <summary>
    /// Gets or sets the name of the profile.
    /// </summary>
    [XmlAttribute]
    public string? Name
    {
        // Empty or whitespace-only names are treated as missing and cause TryCreate to return
        // false.
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the resolution.
    /// </summary>
    /// <remarks>This is the size as width and height specified in pixels.</remarks>
    public ValueDto<SizeI> Resolution
    {
        // The Dto.Create helpers wrap each field this way; a default value makes TryGetValue fail
        // and TryCreate return false.
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the frame rate.
    /// </summary>
    public string? FrameRate
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the video codec.
    /// </summary>
    public ValueDto<VideoCodec> VideoCodec
    {
        get;
        set;
    }
    
    /// <summary>
    /// Gets or sets the video bit rate in bits per second.
    /// </summary>
    public ValueDto<int> VideoBitsPerSecond
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the audio codec. 
    /// </summary>
    public ValueDto<AudioCodec> AudioCodec
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the audio bit rate in bits per second.
    /// </summary>
    public ValueDto<int> AudioBitsPerSecond
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the number of audio samples per second.
    /// </summary>
    public ValueDto<int> AudioSamplesPerSecond
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the number of audio channels.
    /// </summary>
    public ValueDto<int> AudioChannels
    {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the filename extension for the files that are encoded using the profile.
    /// </summary>
    public string? FileExtension
    {
        // Like the name, a blank extension makes TryCreate return false.
        get;
        set;
    }
}
