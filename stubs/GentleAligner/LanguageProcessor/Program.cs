// Stand-in for "OblaRo Language Processor", the aligner's graph tool (a Kaldi program, not rebuilt here). Run as
// LanguageModel runs it: `MODEL G.txt OUT.HCLG.fst`. It compiles nothing: the "graph" it writes is the grammar's
// words, one a line, in the order of the text the grammar was built from, which the worker stand-in decodes with.

if (args.Length != 3)
    return Fail("usage: MODEL G.txt OUT.HCLG.fst");
if (!Directory.Exists(args[0]))
    return Fail($"model folder '{args[0]}' not found");
if (!File.Exists(args[1]))
    return Fail($"grammar '{args[1]}' not found");

// LanguageModel.BuildGrammar: "0 S W W cost" gives each word its state, in the order the text first names it;
// "S T W W cost" leads from a word to one that follows it in the text; "<eps>" arcs back off.
var words = new Dictionary<int, string>();
var next = new Dictionary<int, List<int>>();
foreach (var fields in File.ReadLines(args[1]).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
{
    if (fields.Length < 4 || fields[2] == "<eps>")
        continue;
    int from = int.Parse(fields[0]), to = int.Parse(fields[1]);
    if (from == 0)
        words[to] = fields[2];
    else
        (next.TryGetValue(from, out var list) ? list : next[from] = []).Add(to);
}

// The text again, as far as the grammar keeps it: from the first word, each step takes a way on not taken yet,
// else the first word not yet said (not the unknown word, which the grammar always has).
var said = new HashSet<int>();
var taken = new HashSet<(int, int)>();
var text = new List<string>();
for (int state = words.Count > 0 ? 1 : 0; state != 0;)
{
    text.Add(words[state]);
    said.Add(state);
    int from = state;
    state = next.GetValueOrDefault(from, []).FirstOrDefault(to => !taken.Contains((from, to)));
    if (state == 0)
        state = words.Keys.Where(s => !said.Contains(s) && words[s] != "<unk>").DefaultIfEmpty().Min();
    taken.Add((from, state));
}

File.WriteAllLines(args[2], text);
return 0;

static int Fail(string message)
{
    Console.Error.WriteLine("FATAL: " + message);
    return 1;
}
