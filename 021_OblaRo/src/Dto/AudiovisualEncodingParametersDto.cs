/*
 * Converts audiovisual encoding parameters, meaning the codecs, container format, line limit and
 * free-form options, to a serializable DTO and back. The options dictionary is saved as a flat
 * list of name/value pairs and rebuilt in full on CopyTo.
 */
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Media;

namespace OblaRo.Dto;

/// <summary>
///   Represents a data transfer object for <see cref="AudiovisualEncodingParameters" />.</summary>
[XmlType( "EncodingParameters" )]
public class AudioVisualEncodingParametersDto : CreateableDto< AudiovisualEncodingParameters >
{
  #region Constructors

  /// <summary>
  ///   Initializes a new instance of the <see cref="AudioVisualEncodingParametersDto" />
  ///   class.</summary>
  public AudioVisualEncodingParametersDto()
  {
    // Nothing to do.
  }

  /// <summary>
  ///   Initializes a new instance of the <see cref="AudioVisualEncodingParametersDto" />
  ///   class.</summary>
  /// <param name="s">
  ///   The source of values.</param>
  public AudioVisualEncodingParametersDto( AudiovisualEncodingParameters s )
    : base( s )
  {
    // Each scalar goes through Dto.Create, so CopyTo can later tell a stored value from a missing
    // one with TryGetValue.
    this.VideoMaxLines = Dto.Create( s.VideoMaxLines );
    this.AudioEncoding = Dto.Create( s.AudioEncoding );
    this.VideoEncoding = Dto.Create( s.VideoEncoding );
    this.Format = Dto.Create( s.Format );

    // Each dictionary entry becomes one OptionDto, so a dictionary of three options is saved as a
    // three-element array.
    var options = new List< OptionDto< string > >();
    foreach( var kvp in s.Options )
    {
      options.Add( OptionDto.Create( kvp.Key, kvp.Value ) );
    }

    this.Options = options.ToArray();
    // Type is cleared on this DTO after the base constructor has run.
    this.Type = null;
  }

  #endregion

  #region Methods
  
  /// <inheritdoc />
  public override void CopyTo( AudiovisualEncodingParameters destination, bool deepCopy = false )
  {
    if( this.AudioEncoding.TryGetValue( out var audioEncoding ) )
      destination.AudioEncoding = audioEncoding;

    if( this.VideoEncoding.TryGetValue( out var videoEncoding ) )
      destination.VideoEncoding = videoEncoding;

    if( this.Format.TryGetValue( out var format ) )
      destination.Format = format;
    
    if( this.VideoMaxLines.TryGetValue( out var videoMaxLines ) )
      destination.VideoMaxLines = videoMaxLines;

    // The destination's options are cleared before anything is added, so they end up matching the
    // file exactly. If the file holds no options, the destination ends up with none.
    destination.Options.Clear();
    if( this.Options.TryCreateEach( out var options ) )
    {
      foreach( var option in options )
      {
        // When a name appears twice the later entry wins: crf=20 followed by crf=23 leaves crf=23.
        if( destination.Options.ContainsKey( option.Name ) )
          destination.Options.Remove( option.Name );

        // A null option value is stored as an empty string.
        destination.Options.Add( option.Name, option.Value ?? string.Empty );
      }
    }
  }

  #endregion

  #region Properties

  public ValueDto< AudioCodec > AudioEncoding 
  { 
    get; 
    set; 
  }

  public ValueDto< VideoCodec > VideoEncoding 
  { 
    get; 
    set; 
  }

  public ValueDto< AudiovisualFileFormat > Format 
  { 
    get; 
    set; 
  }

  public ValueDto< int > VideoMaxLines 
  { 
    get; 
    set; 
  }

  public OptionDto< string >[]? Options 
  { 
    get; 
    set; 
  }
  #endregion
}
