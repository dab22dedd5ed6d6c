/*
 * Checks that Metasentence gives the recognizer lower-cased lexicon words, with the
 * out-of-vocabulary value in an unknown word's place, while display words and text offsets keep
 * the original spelling.
 */
using OblaRo.Transcripts.Gentle;

namespace OblaRo.Tests.Core;

public class AlignerTextTests
{
    [Fact]
    public void WordsTheRecognizerDoesNotKnowBecomeUnknownAndKeepTheirPlace()
    {
        var lexicon = Metasentence.LoadLexicon(new StringReader("<eps> 0\nthe 1\ndidn't 2\nsign 3\n"));
        var text = "The witness didn’t sign.";
        var sentence = new Metasentence(text, lexicon);

        Assert.Equal(["the", Metasentence.OutOfVocabulary, "didn't", "sign"], sentence.GetKaldiSequence());
        Assert.Equal(["The", "witness", "didn’t", "sign"], sentence.GetDisplaySequence());
        var (start, end) = sentence.GetTextOffsets()[2];
        Assert.Equal("didn’t", text[start..end]);
    }
}
