/*
 * Converts encoder settings to a serializable DTO and back. The FFmpeg path is carried only when
 * the settings are an FFmpegEncoderSettings. Encoding parameters travel in a nested DTO, and
 * hardware device options as name/value pairs.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Dto;

/// <summary>
///   Represents a data transfer object for <see cref="AudiovisualEncoderSettings" />.</summary>
[XmlType("AudioVisualEncoderSettings")]
public class AudioVisualEncoderSettingsDto : CreateableDto<AudiovisualEncoderSettings>
{
  #region Constructors
  
  /// <summary>
  ///   Initializes a new instance of the <see cref="AudioVisualEncoderSettingsDto" />
  ///   class.</summary>
  public AudioVisualEncoderSettingsDto()
    : base( "AudiovisualEncoderSettings" )
  {
    // Nothing to do.
  }

  /// <summary>
  ///   Initializes a new instance of the <see cref="AudioVisualEncoderSettingsDto" />
  ///   class.</summary>
  /// <param name="s">
  ///   The settings</param>
  public AudioVisualEncoderSettingsDto( AudiovisualEncoderSettings s )
    : base( s, "AudiovisualEncoderSettings" )
  {
    // Only the FFmpeg encoder subtype has a path to save; other encoder types leave FFmpegPath
    // null.
    if( s is FFmpegEncoderSettings ms )
    {
      this.FFmpegPath = ms.FFmpegPath;
    }
    
    this.EncodingParameters = new AudioVisualEncodingParametersDto( s.EncodingParameters );
    this.HardwareDevice = s.HardwareDevice;
    this.HardwareDeviceOptions = s.HardwareDeviceOptions.GetOptions()
      .SelectToArray( o => new OptionDto< string >( o.Name, o.Value ) );
  }
  #endregion

  /// <inheritdoc />
  public override void CopyTo( AudiovisualEncoderSettings destination, bool deepCopy = false )
  {
    if( destination is FFmpegEncoderSettings fs )
    {
      // A null path, such as from a file saved for another encoder type, keeps the destination's
      // path.
      if( this.FFmpegPath is not null )
      {
        fs.FFmpegPath = this.FFmpegPath;
      }
    }

    // The parameters are rebuilt as an object and then copied into the destination's existing
    // EncodingParameters with deepCopy true, rather than replacing that instance.
    if( this.EncodingParameters.TryCreate( out var encodingParameters ) )
    {
      encodingParameters.CopyTo( destination.EncodingParameters, true );
    }

    if( this.HardwareDevice is not null )
    {
      destination.HardwareDevice = this.HardwareDevice;
    }

    // Device options replace the destination's set only when every option DTO can be rebuilt.
    if( this.HardwareDeviceOptions.TryCreateEach( out var options ) )
    {
      destination.HardwareDeviceOptions.SetItems( options );
    }
  }

  #region Properties

  public string? FFmpegPath 
  { 
    get; 
    set; 
  }

  public AudioVisualEncodingParametersDto? EncodingParameters 
  { 
    get; 
    set; 
  }

  public string? HardwareDevice 
  { 
    get; 
    set; 
  }

  [XmlArray( "HardwareDeviceOptions" )]
  [XmlArrayItem( "HardwareDeviceOption" )]
  public OptionDto< string >[]? HardwareDeviceOptions 
  { 
    get; 
    set; 
  }

  #endregion
}
