using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Builds the decoding graph that makes the recognizer expect a transcript's words in their
/// order: a bigram grammar over the words, with a back-off to any of them.
/// </summary>
public static class LanguageModel
{
    /// <summary>Weight kept for the words that follow a word in the text.</summary>
    private const double FollowingWeight = 0.9;

    /// <summary>
    /// Writes the grammar of <paramref name="words"/> in OpenFst text form and compiles it with
    /// the graph tool into an HCLG graph in <paramref name="folder"/>; answers with its path.
    /// </summary>
    public static string MakeBigramLanguageModel(IReadOnlyList<string> words, IKaldiResources resources, string folder)
    {
        Directory.CreateDirectory(folder);
        var name = "lm-" + Guid.NewGuid().ToString("N");
        var grammarPath = Path.Combine(folder, name + ".G.txt");
        var graphPath = Path.Combine(folder, name + ".HCLG.fst");

        File.WriteAllText(grammarPath, BuildGrammar(words));

        var start = new ProcessStartInfo
        {
            FileName = resources.MkgraphPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(resources.MkgraphPath)!,
        };
        start.ArgumentList.Add(resources.NnetGpuPath);
        start.ArgumentList.Add(grammarPath);
        start.ArgumentList.Add(graphPath);

        using var process = Process.Start(start) ?? throw new InvalidOperationException("The graph tool did not start.");
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0 || !File.Exists(graphPath))
            throw new InvalidOperationException($"The graph tool failed ({process.ExitCode}): {errors.Result.Trim()}");

        return graphPath;
    }

    /// <summary>
    /// The grammar: state 0 backs off to every word; each word's state leads on to the words that
    /// follow it in the text, or back to state 0 at a small cost. Costs are negative natural logs.
    /// </summary>
    public static string BuildGrammar(IReadOnlyList<string> words)
    {
        var states = new Dictionary<string, int>(StringComparer.Ordinal);
        var following = new List<HashSet<string>>();
        foreach (var word in words.Append(Metasentence.OutOfVocabulary))
        {
            if (!states.ContainsKey(word))
            {
                states.Add(word, states.Count + 1);
                following.Add(new HashSet<string>(StringComparer.Ordinal));
            }
        }

        for (int i = 0; i + 1 < words.Count; i++)
            following[states[words[i]] - 1].Add(words[i + 1]);

        var text = new StringBuilder();
        string Cost(double probability) => (-Math.Log(probability)).ToString("0.####", CultureInfo.InvariantCulture);

        var unigram = Cost(1.0 / states.Count);
        foreach (var (word, state) in states)
            text.Append($"0 {state} {word} {word} {unigram}\n");

        var backOff = Cost(1 - FollowingWeight);
        foreach (var (word, state) in states)
        {
            var next = following[state - 1];
            if (next.Count > 0)
            {
                var bigram = Cost(FollowingWeight / next.Count);
                foreach (var successor in next)
                    text.Append($"{state} {states[successor]} {successor} {successor} {bigram}\n");
            }

            text.Append($"{state} 0 <eps> <eps> {(next.Count > 0 ? backOff : "0")}\n");
            text.Append($"{state}\n");
        }

        return text.ToString();
    }
}
