/*
 * Holder of a settable Transcript that also offers CreateTranscript to produce one.
 */
namespace OblaRo.Models;

public interface IHasTranscript
{
    Transcript CreateTranscript();

    Transcript Transcript { get; set; }
}
