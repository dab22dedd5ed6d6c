/*
 * Serves failed assembly loads for the app domains it is bound to. Bind hooks AssemblyResolve at
 * most once per domain. The handler skips resource and XmlSerializers requests. For each bound
 * domain it looks for an already loaded assembly with the same simple name, and if none is found
 * it loads by simple name alone. A name that still fails raises UnresolvedAssembly once per full
 * name.
 */
using System.Reflection;

namespace OblaRo.Utils;

public static class AssemblyResolver
{
	public static event EventHandler<ResolveEventArgs>? UnresolvedAssembly;

	public static void Bind(AppDomain domain)
	{
		if (AppDomains.Contains(domain)) return;
		AppDomains.Add(domain);
		domain.AssemblyResolve += HandleAssemblyResolve;
	}

	public static void Unbind(AppDomain domain)
	{
		domain.AssemblyResolve -= HandleAssemblyResolve;
		AppDomains.Remove(domain);
	}

	private static string[] IgnoredAssemblyResolve { get; } =
	{
		".resources,",
		".XmlSerializers"
	};

	private static List<AppDomain> AppDomains { get; } = new List<AppDomain>();
	private static List<string> UnresolvedAssemblies { get; } = new List<string>();
	/// <summary>
	/// Kept per thread, so the nested resolve raised by this thread's own Assembly.Load is
	/// recognised without affecting other threads.
	/// </summary>
	[ThreadStatic] private static List<string>? resolvingAssemblies;
	private static List<string> ResolvingAssemblies => resolvingAssemblies ??= new List<string>();

	private static Assembly? HandleAssemblyResolve(object? sender, ResolveEventArgs args)
	{
		AssemblyName name = new AssemblyName(args.Name!);
		if (IgnoredAssemblyResolve.Any(i => name.FullName!.Contains(i))) return null;
		// A request raised by this handler's own load of the same name is left to fail.
		if (ResolvingAssemblies.Contains(name.Name!)) return null;
		foreach (AppDomain domain in AppDomains)
		{
			//first check current assemblies
			Assembly? assembly = domain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
			if (assembly == null)
			{
				ResolvingAssemblies.Add(name.Name!);
				// Loading by simple name drops the requested version, culture and public key, so
				// whatever version loads is accepted.
				try { assembly = Assembly.Load(new AssemblyName(name.Name!)); }
				catch (FileNotFoundException) { }
				finally { ResolvingAssemblies.Remove(name.Name!); }
			}
			if (assembly != null) return assembly;
		}
		if (UnresolvedAssemblies.Contains(name.FullName!)) return null;
		UnresolvedAssemblies.Add(name.FullName!);
		UnresolvedAssembly?.Invoke(sender, args);
		return null;
	}
}
