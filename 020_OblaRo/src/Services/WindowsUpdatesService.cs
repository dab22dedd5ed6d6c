/*
 * Adds Windows-specific install steps and error recovery around the shared update flow. The pre-
 * and post-install hooks look up an uninstall command for the running build. They search the
 * registry's uninstall keys for an entry whose name matches the app and whose version is
 * equivalent to the running version. When a package fallback is allowed, an MsiExec command is
 * built from the product code. A declined elevation prompt during the update is turned into a
 * retry-or-cancel dialog.
 */
using System.ComponentModel;
using Microsoft.Win32;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System.Text.RegularExpressions;

namespace OblaRo.Services
{
   [ServiceRegistration(CreationPolicy.Singleton, typeof(IUpdatesService))]
   public class WindowsUpdatesService : UpdatesService
   {
      private readonly INavigationService _nav;

      public WindowsUpdatesService(Func<IAppUpdateConfirmViewModel> confirmModel, INavigationService nav,
         Lazy<IOblaRoContext> oblaRoContext) : base(confirmModel, oblaRoContext)
      {
         this._nav = nav;
      }

      /// <summary>
      /// Returns null, meaning no post-install command, for anything but an .msi. For an .msi it
      /// returns the running build's quiet uninstall string, with no MsiExec fallback.
      /// </summary>
      protected override string GetPostInstallCommand(AppUpdate update)
      {
         if (!update.Filename.HasExtension(".msi")) return null;

         // MSI has it's own uninstall process, so just return that uninstall string...
         return GetUninstallString(false);
      }

      public override async Task BeginUpdate(AppUpdate update, bool keepExistingDownloads, IExecutionStatus status)
      {
         try
         {
            await base.BeginUpdate(update,
                                   keepExistingDownloads,
                                   status);
         }
         catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
         {
            // Native error 1223 is the Win32 code for an operation the user cancelled, here the
            // elevation prompt. Each retry recurses with keepExistingDownloads forced to true and
            // nests another catch, so every refusal prompts again. Declining ends in an
            // OperationCanceledException.
            var m = MessageBox.Warning($"The installation can't continue because permission wasn't granted." + Str.Nl2 +
                                       $"If you are shown a popup requesting permission for {Globals.AppName} Setup to make changes to your device, click Yes to allow the install to proceed." + Str.Nl2 +
                                       "Do you want to try the update again?",
                                       "Update Error",
                                       "Try Again");
            m.IsCancelOptionVisible = true;
            m.ButtonOrder           = MessageBoxButtonOrder.Normal;
            if ((await _nav.ShowMessageDialog(m)) == DialogResult.Ok)
               await BeginUpdate(update, true, status);
            else
               throw new OperationCanceledException();
         }
      }

      /// <summary>
      /// Only downgrades shipped as an .exe get a pre-install command. That command uses the
      /// package fallback, so an MSI-registered install can still be removed when no bundle entry
      /// matches.
      /// </summary>
      protected override string GetPreInstallCommand(AppUpdate update)
      {
         if (!update.IsDowngrade || !update.Filename.HasExtension(".exe")) return null;

         // New version has different uninstall string and cannot 'downgrade' over the top of itself, so uninstall the current self and then install.
         // If it's not already a downgrade, then no need to uninstall, as EXE setup will overwrite properly.
         return GetUninstallString(true);
      }

      /// <summary>
      /// Both registry views are tried in full for a bundle's QuietUninstallString, keyed by
      /// BundleVersion, before any fallback is tried. The fallback uses DisplayVersion and
      /// UninstallString; such a string is returned unchanged if it is not in msiexec /I or /X
      /// form. The result is null when nothing matches.
      /// </summary>
      private string GetUninstallString(bool fallbackToPackage = false)
      {
         // 1 - prefer the quiet-uninstall command that matches the currently-running build
         foreach (var keyPath in UninstallKeyPaths)
         {
            var s = SelectUninstallString(ReadUninstallEntries(keyPath,
                                                               "BundleVersion",
                                                               "QuietUninstallString"));

            if (!s.IsEmpty()) return s;
         }

         // 2 - fallback: MSI installs (no BundleVersion) — use MsiExec
         if (fallbackToPackage)
         {
            foreach (var keyPath in UninstallKeyPaths)
            {
               var s = SelectUninstallString(ReadUninstallEntries(keyPath,
                                                                  "DisplayVersion",
                                                                  "UninstallString"));
               if (s.IsEmpty()) continue;

               var packageUninstallString = PreparePackageUninstallString(s);
               if (!packageUninstallString.IsEmpty()) return packageUninstallString;
            }
         }

         return null;
      }

      /// <summary>
      /// Lazily yields one entry per subkey, and a value missing from a subkey becomes null.
      /// Because this is an iterator, the parent key stays open until enumeration finishes or is
      /// disposed.
      /// </summary>
      internal virtual IEnumerable<UninstallEntry> ReadUninstallEntries(string keyPath, string versionName, string uninstallName)
      {
         using var key = Registry.LocalMachine.OpenSubKey(keyPath);
         if (key is null) yield break;

         foreach (var subKeyName in key.GetSubKeyNames())
         {
            using var subKey = key.OpenSubKey(subKeyName);
            if (subKey is null) continue;

            yield return new UninstallEntry(subKey.GetValue("DisplayName")?.ToString(),
                                            subKey.GetValue(versionName)?.ToString(),
                                            subKey.GetValue(uninstallName)?.ToString());
         }
      }

      /// <summary>
      /// DisplayName must equal this value exactly, compared ordinally and case-sensitively.
      /// </summary>
      internal virtual string RegisteredAppName => Globals.AppName;

      internal string SelectUninstallString(IEnumerable<UninstallEntry> entries)
      {
         var       appName     = RegisteredAppName;
         // An entry matches only if it has the exact name, a non-empty version and command, and a
         // version that parses and is equivalent to the running one. Otherwise, for example, "1.2"
         // is rejected when the running version is not equivalent to it.
         Predicate<UninstallEntry> matchesBuild = r => r.DisplayName == appName &&
                                                       !r.Version.IsEmpty() &&
                                                       !r.UninstallString.IsEmpty() &&
                                                       Version.TryParse(r.Version,
                                                                        out var parsed) &&
                                                       parsed.IsEquivalent(OblaRoContext.Version);
         // With no match, FirstOrDefault returns the default struct, whose UninstallString is
         // null, so callers get null instead of an exception.
         return entries.FirstOrDefault(r => matchesBuild(r)).UninstallString;
      }

      internal static string PreparePackageUninstallString(string s)
      {
         if (s.IsEmpty()) return s;

         var m = PackageUninstallPattern.Match(s);
         if (!m.Success) return s;

         // For example, MsiExec.exe /I{a1b2c3d4-e5f6-a7b8-c9d0-e1f2a3b4c5d6} becomes MsiExec.exe
         // /passive /x "{A1B2C3D4-E5F6-A7B8-C9D0-E1F2A3B4C5D6}". An install or repair form is thus
         // turned into an uninstall.
         return $"MsiExec.exe /passive /x \"{m.Groups[1].Value.ToUpperInvariant()}\"";
      }

      /// <summary>
      /// The order of this array sets the search order: the native uninstall key first, then
      /// Wow6432Node.
      /// </summary>
      private static readonly string[] UninstallKeyPaths = [@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"];
      /// <summary>
      /// The pattern allows an optional quoted path before msiexec, an optional .exe, /I or /X, and
      /// one braced GUID, with nothing after it except quotes and whitespace.
      /// </summary>
      private static readonly Regex PackageUninstallPattern = new(
         @"^\s*(?:""?[^""]*[\\/])?msiexec(?:\.exe)?""?\s+/[IX]\s*""?(\{[0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\})""?\s*$",
         RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
   }

   /// <summary>
   /// Holds the raw registry values read from one uninstall subkey; any of them may be null.
   /// </summary>
   internal readonly record struct UninstallEntry(string DisplayName, string Version, string UninstallString);
}
