/*
 * Converts media player settings to a serializable DTO and back. The decoder and renderer names
 * and their option lists apply to any player type. The VLC and LAV fields are filled and applied
 * only when the concrete settings object is a VlcPlayerSettings or a LavPlayerSettings. On CopyTo
 * each value is applied only when the DTO holds it, so a file saved for one player type leaves
 * another type's specific fields untouched.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Dto;

/// <summary>
///   Represents the concrete dto for <see cref="AudiovisualPlayerSettings" />.</summary>
[XmlType("AudioVisualPlayerSettings")]
public class AudioVisualPlayerSettingsDto : CreateableDto<AudiovisualPlayerSettings>
{
  #region Constructors

  /// <summary>
  ///   Initializes a new instance of the <see cref="AudioVisualPlayerSettingsDto" />
  ///   class.</summary>
  public AudioVisualPlayerSettingsDto()
    : base( "AudiovisualPlayerSettings" )
  {
    // Nothing to do.
  }

  /// <summary>
  ///   Initializes a new instance of the <see cref="AudioVisualPlayerSettingsDto" />
  ///   class.</summary>
  /// <param name="s">
  ///   The source player settings.</param>
  public AudioVisualPlayerSettingsDto( AudiovisualPlayerSettings s )
    : base( s, "AudiovisualPlayerSettings" )
  {
    // VLC-only values are captured only from a VlcPlayerSettings; for other player types these
    // properties keep their defaults.
    if( s is VlcPlayerSettings vs )
    {
      this.LibVlcPath = vs.LibVlcPath;
      this.SkipH264LoopFilter = vs.SkipH264LoopFilter.Create();
      this.DisableErrorResilience = vs.DisableErrorResilience.Create();
      this.DisableDecoderBugWorkarounds = vs.DisableDecoderBugWorkarounds.Create();
      // The settings' EnableFastDecoding is stored under the DTO name IsFastDecodingEnabled.
      this.IsFastDecodingEnabled = vs.EnableFastDecoding.Create();
      this.UseSharedLibVlcInstance = vs.UseSharedLibVlcInstance.Create();
      this.AdditionalArguments = vs.AdditionalArguments;
    }

    // The LAV path is captured only from a LavPlayerSettings.
    if( s is LavPlayerSettings ls )
    {
      this.LavPath = ls.LavPath;
    }
    
    this.VideoRenderer = s.VideoRenderer;
    // Each options object is flattened into name/value pairs through GetOptions.
    this.VideoRendererOptions = s.VideoRendererOptions.GetOptions()
      .SelectToArray( o => new OptionDto< string >( o.Name, o.Value ) );
    this.AudioRenderer = s.AudioRenderer;
    this.AudioRendererOptions = s.AudioRendererOptions.GetOptions()
      .SelectToArray( o => new OptionDto< string >( o.Name, o.Value ) );
    this.HardwareDecoder = s.HardwareDecoder;
    this.HardwareDecoderOptions = s.HardwareDecoderOptions.GetOptions()
      .SelectToArray( o => new OptionDto< string >( o.Name, o.Value ) );
  }
  
  #endregion

  #region Methods
  
  /// <inheritdoc />
  public override void CopyTo( AudiovisualPlayerSettings destination, bool deepCopy = false )
  {
    // A null decoder or renderer name keeps the destination's current choice.
    if( this.HardwareDecoder is not null )
      destination.HardwareDecoder = this.HardwareDecoder;

    // An option list replaces the destination's set only when every option DTO can be rebuilt.
    if( this.HardwareDecoderOptions.TryCreateEach( out var hardwareDecoderOptions ) )
      destination.HardwareDecoderOptions.SetItems( hardwareDecoderOptions );
    
    if( this.AudioRenderer is not null )
      destination.AudioRenderer = this.AudioRenderer;

    if( this.AudioRendererOptions.TryCreateEach( out var audioRendererOptions ) )
      destination.AudioRendererOptions.SetItems( audioRendererOptions );
            
    if( this.VideoRenderer is not null )
      destination.VideoRenderer = this.VideoRenderer;

    if( this.VideoRendererOptions.TryCreateEach( out var videoRendererOptions ) )
      destination.VideoRendererOptions.SetItems( videoRendererOptions );

    // The LAV path is applied only when the destination is a LAV player.
    if( destination is LavPlayerSettings ls )
    {
      if( this.LavPath is not null )
      {
        ls.LavPath = this.LavPath;
      }
    }
    
    // The VLC fields are written only into a VLC destination, each one only when the file holds
    // it.
    if( destination is VlcPlayerSettings vs )
    {
      if( this.LibVlcPath is not null )
      {
        vs.LibVlcPath = this.LibVlcPath;
      }

      if( this.SkipH264LoopFilter.TryGetValue( out var skipH264LoopFilter ) )
      {
        vs.SkipH264LoopFilter = skipH264LoopFilter;
      }

      if( this.DisableErrorResilience.TryGetValue( out var disableErrorResilience ) )
      {
        vs.DisableErrorResilience = disableErrorResilience;
      }

      if( this.DisableDecoderBugWorkarounds.TryGetValue( out var disableDecoderBugWorkarounds ) )
      {
        vs.DisableDecoderBugWorkarounds = disableDecoderBugWorkarounds;
      }

      if( this.IsFastDecodingEnabled.TryGetValue( out var enableFastDecoding ) )
      {
        // The DTO's IsFastDecodingEnabled maps back to EnableFastDecoding.
        vs.EnableFastDecoding = enableFastDecoding;
      }

      if( this.UseSharedLibVlcInstance.TryGetValue( out var useSharedLibVlcInstance ) )
      {
        vs.UseSharedLibVlcInstance = useSharedLibVlcInstance;
      }

      if( this.AdditionalArguments is not null )
      {
        vs.AdditionalArguments = this.AdditionalArguments;
      }
    }
  }

  #endregion

  #region Properties

  public string? LavPath 
  { 
    get; 
    set; 
  }
  
  public string? LibVlcPath 
  { 
    get; 
    set; 
  }

  /// <summary>
  /// The ValueDto flags are applied by CopyTo only when TryGetValue yields a value.
  /// </summary>
  public ValueDto< bool > SkipH264LoopFilter 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > DisableErrorResilience 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > DisableDecoderBugWorkarounds 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > UseSharedLibVlcInstance 
  { 
    get; 
    set; 
  }

  public string? AdditionalArguments 
  { 
    get; 
    set; 
  }
  
  public string? FFmpegPath 
  { 
    get; 
    set; 
  }
  
  public ValueDto< int > VideoBlockCache 
  { 
    get; 
    set; 
  }

  public ValueDto< int > AudioBlockCache 
  { 
    get; 
    set; 
  }

  public ValueDto< int > SampleBufferCount 
  { 
    get; 
    set; 
  }

  public ValueDto< int > SampleBufferDuration 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > UseParallelizedDecoding 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > UseParallelizedRendering 
  { 
    get; 
    set; 
  }

  public ValueDto< float > MaxResolution 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > EnableAudioDiagnosticLogging 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > IsFastDecodingEnabled 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > IsAudioSyncEnabled 
  { 
    get; 
    set; 
  }

  public ValueDto< bool > IsLowDelayDecodingEnabled 
  { 
    get; 
    set; 
  }

  public string? AudioOutput 
  { 
    get; 
    set; 
  }

  public string? VideoRenderer 
  { 
    get; 
    set; 
  }

  public string? AudioRenderer 
  { 
    get; 
    set; 
  }

  public string? HardwareDecoder 
  { 
    get; 
    set; 
  }

  /// <summary>
  /// XmlArray names the wrapping element and XmlArrayItem names each option inside it.
  /// </summary>
  [XmlArray( "HardwareDecoderOptions" )]
  [XmlArrayItem( "HardwareDecoderOption" )]
  public OptionDto< string >[]? HardwareDecoderOptions 
  { 
    get; 
    set; 

  }
  
  /// <summary>
  /// The video renderer options are serialized under their own wrapper and item element names.
  /// </summary>
  [XmlArray( "VideoRendererOptions" )]
  [XmlArrayItem( "VideoRendererOption" )]
  public OptionDto< string >[]? VideoRendererOptions 
  { 
    get; 
    set; 
  }
  
  /// <summary>
  /// The audio renderer options are serialized under their own wrapper and item element names.
  /// </summary>
  [XmlArray( "AudioRendererOptions" )]
  [XmlArrayItem( "AudioRendererOption" )]
  public OptionDto< string >[]? AudioRendererOptions 
  { 
    get; 
    set; 
  }

  #endregion
}
