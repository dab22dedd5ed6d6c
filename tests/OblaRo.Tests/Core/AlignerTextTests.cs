using OblaRo.Transcripts.Gentle;
using static OblaRo.Tests.Integrations.SkiaIntegrationTests;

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

    [Fact]
    public void WhenTheLastWorkerIsRetiredAndItsReplacementDoesNotStartTheNextGetFailsInsteadOfWaiting()
    {
        using var queue = new KaldiWorkerQueue([Fake.Of<IKaldiWorker>()], () => throw new IOException("worker did not start"));

        Assert.Throws<IOException>(() => queue.Retire(queue.Get(), new KaldiWorkerFaultedException("worker process exited unexpectedly", 1, null)));

        using var waited = new CancellationTokenSource(5000);
        Assert.Throws<InvalidOperationException>(() => queue.Get(waited.Token));
    }

    [Fact]
    public void AReplacementThatDoesNotStartShrinksThePoolSoItsLastWorkerRetiredIsStillReplaced()
    {
        var started = Fake.Of<IKaldiWorker>();
        var starts = 0;
        using var queue = new KaldiWorkerQueue([Fake.Of<IKaldiWorker>(), Fake.Of<IKaldiWorker>()],
            () => ++starts == 1 ? throw new IOException("worker did not start") : started);

        Assert.Throws<IOException>(() => queue.Replace(queue.Get(), new IOException("chunk failed")));
        queue.Retire(queue.Get(), new KaldiWorkerFaultedException("worker process exited unexpectedly", 1, null));

        using var waited = new CancellationTokenSource(5000);
        Assert.Same(started, queue.Get(waited.Token));
    }
}
