using System;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Media;

/// <summary>
/// Provides waveforms drawn from decoded PCM peaks. Each consumer gets its own instance, so its
/// settings are its own.
/// </summary>
[ServiceRegistration(typeof(IPcmWaveformProvider))]
public class PcmWaveformProvider(IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext)
    : ServiceBase(oblaRoContext), IPcmWaveformProvider
{
    public WaveformSettings WaveformSettings { get; } = new();

    public IMediaContext MediaContext { get; } = mediaContext;
}
