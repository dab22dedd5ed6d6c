/*
 * Asynchronous contract for picking an encoder for a codec and demoting a selection that failed,
 * both cancellable.
 */
namespace OblaRo.Media.Timelines;

public interface IEncoderCapabilities {
    Task<EncoderSelection> Select(VideoCodec codec, CancellationToken cancellationToken = default);
    Task Demote(VideoCodec codec, EncoderSelection failed, CancellationToken cancellationToken = default);
}
