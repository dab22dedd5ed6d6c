/*
 * Adds a lexicon to the Kaldi resource paths, so one object supplies both.
 */
namespace OblaRo.Transcripts.Gentle;

public interface IGentleResources : IKaldiResources
{
    ILexicon Lexicon { get; }
}
