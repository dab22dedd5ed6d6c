// Stand-in for "OblaRo Transcription Worker", the aligner's speech decoder (a Kaldi program, not rebuilt here).
// Run as KaldiWorker runs it, `MODEL [GRAPH]`, it speaks KaldiWorker's protocol on stdin/stdout. It recognizes no
// speech: with its start-up graph (the whole transcript's, decoded chunk by chunk) it finds no words; with a graph
// given by hclg-reset (the words of just the audio pushed next, the aligner's second pass) it answers with that
// graph's words (the language processor stand-in writes them, in the text's order) laid over the stretches of the
// pushed audio loud enough to be speech, each word taking a share of that time as long as its letters.
using System.Globalization;
using System.Text;

if (args.Length < 1 || !File.Exists(Path.Combine(args[0], "conf", "mfcc.conf")))
    return Fail($"model '{(args.Length > 0 ? args[0] : "")}' not found");
// The model's sample rate, as Kaldi's feature configuration gives it.
int rate = File.ReadLines(Path.Combine(args[0], "conf", "mfcc.conf"))
    .Where(l => l.StartsWith("--sample-frequency=", StringComparison.Ordinal))
    .Select(l => int.Parse(l["--sample-frequency=".Length..], CultureInfo.InvariantCulture)).FirstOrDefault(16000);

// The start-up graph (args[1]) finds no words, so only a graph given by hclg-reset is read.
string[] words = [];
var audio = new List<short>();
var input = Console.OpenStandardInput();
var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };

while (ReadLine(input) is { } command)
{
    switch (command)
    {
        case "push-chunk":
            int count = int.Parse(ReadLine(input) ?? "0", CultureInfo.InvariantCulture);
            var bytes = new byte[count * 2];
            input.ReadExactly(bytes);
            for (int i = 0; i < count; i++)
                audio.Add(BitConverter.ToInt16(bytes, 2 * i));
            output.WriteLine("ok");
            break;
        case "get-final":
        case "get-final-scored":
            foreach (var (word, start, duration) in Lay(words, audio, rate))
                output.WriteLine(FormattableString.Invariant($"word: {word} / start: {start:0.###} / duration: {duration:0.###}")
                    + (command == "get-final-scored" ? " / score: 1" : ""));
            output.WriteLine("done");
            break;
        case "hclg-reset":
            words = ReadGraph(ReadLine(input) ?? "");
            break;
        case "reset":
            audio.Clear();
            break;
        case "stop":
            return 0;
        default:
            Console.Error.WriteLine($"unknown command '{command}'");
            break;
    }
}

return 0;

static string[] ReadGraph(string path)
{
    if (!File.Exists(path))
        Environment.Exit(Fail($"graph '{path}' not found"));
    return File.ReadAllLines(path).Where(l => l.Length > 0).ToArray();
}

// The words over the audio's 10 ms frames whose loudness is a tenth of the loudest frame's or more.
static IEnumerable<(string Word, double Start, double Duration)> Lay(string[] words, List<short> audio, int rate)
{
    int frame = rate / 100;
    var loudness = Enumerable.Range(0, audio.Count / frame)
        .Select(f => Math.Sqrt(audio.Skip(f * frame).Take(frame).Average(s => (double)s * s))).ToArray();
    double floor = Math.Max(100, loudness.DefaultIfEmpty().Max() / 10);
    var speech = Enumerable.Range(0, loudness.Length).Where(f => loudness[f] >= floor).ToArray();
    if (speech.Length == 0 || words.Length == 0)
        yield break;

    double letters = words.Sum(w => w.Length), before = 0;
    foreach (var word in words)
    {
        int first = (int)(before / letters * speech.Length);
        before += word.Length;
        int last = Math.Max(first, (int)(before / letters * speech.Length) - 1);
        yield return (word, speech[first] / 100.0, (speech[last] + 1 - speech[first]) / 100.0);
    }
}

static string? ReadLine(Stream input)
{
    var line = new List<byte>();
    for (int b; (b = input.ReadByte()) != '\n';)
    {
        if (b < 0)
            return line.Count > 0 ? Encoding.UTF8.GetString(line.ToArray()) : null;
        line.Add((byte)b);
    }

    return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
}

static int Fail(string message)
{
    Console.Error.WriteLine("FATAL: " + message);
    return 1;
}
