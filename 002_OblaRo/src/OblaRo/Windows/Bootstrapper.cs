using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Windows;
using OblaRo.Controls;
using Task = System.Threading.Tasks.Task;

namespace OblaRo.Windows
{
	internal static class Bootstrapper
	{
#if NETFRAMEWORK
		// Separate app domains exist only on .NET Framework; the program starts through StartLegacy.
		/// <summary>
		/// Initializes a new app domain and loads and executes the specified entry point.
		/// </summary>
		/// <param name="appName">
		/// The name of the application. Default behavior is to determine this from the current process.
		/// </param>
		/// <param name="configFolder">
		/// The config folder path relative to the current app domain base directory.
		/// </param>
		/// <param name="run">
		/// The method to execute.
		/// </param>
		public static void Start(string appName, string configFolder, Action run, params string[] libSearchPaths)
		{
			// Set AppName first so any error logged from here on goes under this app's log folder.
			try
			{
				AppName = appName;
				// Only the file name is kept; the new domain reads a config file of the same name
				// from configFolder, relative to the base directory.
				var appConfig = Path.GetFileName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
				var evidence = AppDomain.CurrentDomain.Evidence;
				var domainSetup = new AppDomainSetup()
				{
					ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
					ConfigurationFile = Path.Combine(configFolder, appConfig),
					PrivateBinPath = GetBinPath(libSearchPaths),
				};

				var domain = AppDomain.CreateDomain(
					friendlyName: "BootstrappedDomain",
					securityInfo: evidence,
					info: domainSetup);

				try
				{
					domain.UnhandledException += HandleUnhandledException;
					domain.AssemblyResolve += HandleAssemblyResolve;

					// DoCallBack marshals the delegate into the new domain, so its target must be
					// able to cross domain boundaries.
					domain.DoCallBack(run.Invoke);
				}
				finally
				{
					// Short sleep prevents some UI issues between the two domains.
					// These issues seem to mostly affect the debugger.
					if (Debugger.IsAttached) Thread.Sleep(2000);

					domain.UnhandledException -= HandleUnhandledException;
					domain.AssemblyResolve -= HandleAssemblyResolve;
				}
			}
			catch (CannotUnloadAppDomainException)
			{
			}
			catch (Exception ex)
			{
				HandleError(ex);
			}
		}
#endif

		/// <summary>
		/// Executes the specified entry point in the default app domain.
		/// </summary>
		/// <param name="appName">
		/// The name of the application. Default behavior is to determine this from the current process.
		/// </param>
		/// <param name="run">
		/// The method to execute.
		/// </param>
		[Obsolete]
		public static void StartLegacy(string appName, Action run, params string[] libSearchPaths)
		{
			try
			{
				AppName = appName;
				var domain = AppDomain.CurrentDomain;
				if (libSearchPaths.Any())
				{
					domain.AppendPrivatePath(GetBinPath(libSearchPaths));
				}

				try
				{
					domain.UnhandledException += HandleUnhandledException;
					domain.AssemblyResolve += HandleAssemblyResolve;

					run.Invoke();
				}
				finally
				{
					domain.UnhandledException -= HandleUnhandledException;
					domain.AssemblyResolve -= HandleAssemblyResolve;
				}
			}
			catch (Exception ex)
			{
				HandleError(ex);
			}
		}

		public static void HandleError(Exception ex)
		{
			HandleError(ex.Message, ex.ToString());
		}

		public static void HandleError(string message, string details = null)
		{
			var wasLogged = false;

			try
			{
				wasLogged = LogCriticalError(message, details);
				ShowError(message, details);
			}
			catch
			{
				// If logging succeeded and there are no details, nothing more is shown when the
				// dialog fails. Otherwise a plain message box is the fallback.
				if (!wasLogged || details != null)
				{
					ShowSimpleError(message, details);
				}
			}
		}

		/// <summary>
		/// Attempts to show a nice error dialog. If this fails, a basic error dialog will be shown
		/// and the app will close.
		/// </summary>
		private static void ShowError(string message, string detail)
		{
			var description = $"A critical error has occurred. {ProcessName} must now close.{Nl2}" +
							  $"See below for details.";

			var window = new SimpleErrorDialog()
			{
				Message = description,
				Detail = message + Nl2 + detail,
			};

			window.ShowDialog();
		}

		/// <summary>
		/// This error spits out a basic classic error dialog box.
		/// </summary>
		private static void ShowSimpleError(string message, string detail)
		{
			var info = $"A critical error occurred while opening {ProcessName}.{Nl2}" +
					   $"Please reinstall the app or restart your computer, and try again.{Nl2}" +
					   $"{message}{Nl2}{detail}";

			// Cap at 1000 characters plus "..." so the message box stays on screen.
			if (info.Length > 1000)
			{
				info = info.Substring(0, 1000) + "...";
			}

			System.Windows.MessageBox.Show(info, $"Critical Error");
		}

		/// <summary>
		/// Attempts to log a critical error. Returns <c>true</c> if the error could be logged; otherwise, <c>false</c>.
		/// </summary>
		private static bool LogCriticalError(string message, string details = null)
		{
			try
			{
				var logFilePath = DefaultCriticalErrorLog;

				EnsureDirectory(DefaultLogFolder);
				var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
				// Tab-separated timestamp, message and details. Null details become empty so every
				// entry has three fields.
				var logEntry = string.Join("\t", timestamp, message, details ?? string.Empty);

				// Attempt to access the file a few times, just to make it's not being used.
				for (int i = 0; i < 5; i++)
				{
					try
					{
						// The newline goes before the entry, so each entry starts on its own line
						// and a new file begins with an empty line.
						File.AppendAllText(logFilePath, Nl + logEntry, Encoding.UTF8);
						return true;
					}
					catch (IOException)
					{
						// Retry only on IOException, such as a locked file: 5 tries with 50 ms
						// between them, about 250 ms in all. Any other exception ends the attempt
						// and returns false.
						Task.WaitAll(Task.Delay(50));
					}
				}
			}
			catch
			{
				// Do nothing
			}

			return false;
		}

		/// <summary>
		/// Appends the specified paths to the architecture-specific lib path: libs/x64 or libs/x86.
		/// </summary>
		private static string GetBinPath(params string[] paths)
		{
			var list = new List<string>();
			// Example: ("Libraries") in a 64-bit process gives "Libraries;Libraries\x64;.;.\x64".
			// Each folder comes before its architecture subfolder, and the base folder comes last.
			foreach (var path in paths.Append("."))
			{
				list.Add(path);
				list.Add(Path.Combine(path, ArchitecturePath));
			}

			return String.Join(";", list);
		}

		private static void EnsureDirectory(string directoryPath)
		{
			var parentPath = Path.GetDirectoryName(directoryPath);
			var folderName = Path.GetFileName(directoryPath);

			if (!Directory.Exists(parentPath))
			{
				Directory.CreateDirectory(parentPath);
			}

			if (!Directory.Exists(directoryPath))
			{
				Directory.CreateDirectory(directoryPath);
			}
		}

		/// <summary>
		/// Handles requests to load an assembly that could not be found.
		/// </summary>
		private static Assembly HandleAssemblyResolve(object sender, ResolveEventArgs args)
		{
			// When architecture specific directories are prepended to the bin path, it will use the first
			// matching library regardless of whether it actually has the correct architecture!

			var assemblyName = new AssemblyName(args.Name);
			// A name containing any listed fragment gets null back. ".resources," with its comma
			// matches only the end of a simple name.
			if (IgnoredAssemblyResolve.Any(i => assemblyName.FullName.Contains(i)))
			{
				return null; // We don't care about these.
			}

			// Matches by simple name only, so an already loaded assembly is returned whatever its
			// version, culture or key.
			var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName.Name);
			if (loadedAssembly == null)
			{
				// Failed to locate a library.
				if(UnresolvedAssemblies.Contains(assemblyName.FullName))
				{
					return null; // We already tried and failed to locate this library.
				}

				// Recorded before Assembly.Load so that, if loading the bare name raises this
				// event again, the repeat returns null instead of recursing.
				UnresolvedAssemblies.Add(assemblyName.FullName);
				loadedAssembly = Assembly.Load(new AssemblyName(assemblyName.Name));
			}

			if (loadedAssembly != null)
			{
				return loadedAssembly;
			}

			var message = $"Failed to locate library: '{assemblyName}'";

			var dispatcher = global::System.Windows.Application.Current?.Dispatcher;
			if (dispatcher == null)
			{
				HandleError(message);
				return null;
			}

			dispatcher.InvokeAsync(() =>
			{
				HandleError(message);
			});

			return null;

		}

		// Handles any unhandled exceptions that chained back to the default app domain
		private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// ExceptionObject may be an object that is not an Exception.
			if (e.ExceptionObject is Exception ex)
			{
				HandleError(ex);
			}
			else
			{
				HandleError("An unknown error has occurred.", e.ToString());
			}
		}

		#region Variables

		private static string[] IgnoredAssemblyResolve { get; } = new[] { ".resources,", ".XmlSerializers", "System.Data.SQLite.SEE.License" };

		/// <summary>
		/// Entries are never removed, so each full name is retried at most once per process.
		/// </summary>
		private static List<string> UnresolvedAssemblies { get; } = new List<string>();

		private static string AppName { get; set; }

		private static string Nl => Environment.NewLine;
		private static string Nl2 => Environment.NewLine + Environment.NewLine;
		private static string ProcessName => Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName);

		/// <summary>
		/// Evaluated once per process.
		/// </summary>
		private static string ArchitecturePath { get; } = Environment.Is64BitProcess ? "x64" : "x86";

		/// <summary>
		/// Roaming AppData. If AppName is null, the process name is used instead.
		/// </summary>
		private static string DefaultLogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"OblaRo Technology", AppName ?? ProcessName, "Logs");
		private static string DefaultCriticalErrorLog => Path.Combine(DefaultLogFolder, "OblaRoDiagnostics.Critical.txt");

		#endregion
	}
}
