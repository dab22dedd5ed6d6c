/*
 * Factory for audiovisual services: dispatcher-bound players, the encoder, the waveform provider,
 * file wrappers, media objects and session players, plus a playback warmup call.
 */
using OblaRo.Graphics.Media;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IAudiovisualProvider
{
    IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher);
    IAudiovisualEncoder GetAudiovisualEncoder();
    IWaveformProvider GetWaveformProvider();
    IAudiovisualFile GetAudiovisualFile(string path);
    IAudiovisualMedia CreateAudiovisual(IAudiovisualParameters parameters);
    IAudiovisualSessionPlayer CreatePlayer();
    void WarmupPlayback();
}
