// Stand-in for CynoNor XPF's log (not served here): writes log lines to a TextWriter.
namespace Atlantis.AtlantisLog;

public readonly struct LogWriter
{
	private readonly TextWriter _writer;

	public LogWriter(TextWriter writer) => _writer = writer;

	public void WriteLine(string line) => _writer.WriteLine(line);
}
