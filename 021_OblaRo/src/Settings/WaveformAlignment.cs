/*
 * Waveform alignments; Center is zero, so it is the default value.
 */
namespace OblaRo.Settings;

public enum WaveformAlignment
{
    Center,
    Top,
    Bottom
}
