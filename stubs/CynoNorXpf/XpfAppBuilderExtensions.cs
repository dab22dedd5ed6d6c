// Stand-in for CynoNor XPF (not served here): the app builder call that puts XPF's WPF platform on
// Avalonia. Hosting WPF on Avalonia is not rebuilt here: the builder is handed back as it is, and
// the WPF API the program then uses is the platform's own.
using Avalonia;

namespace CynoNor.Xpf;

public static class XpfAppBuilderExtensions
{
	public static AppBuilder WithAvaloniaXpf(this AppBuilder builder) => builder;
}
