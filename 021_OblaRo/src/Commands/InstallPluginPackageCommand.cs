/*
 * Runs the extension install flow: an open-file dialog supplies a package path, which is read and
 * validated, checked against registry policy, and shown in a consent dialog before the registry
 * installs it. Each rejection shows a warning and ends the run as Completed, while dismissing
 * either dialog returns Cancelled. Nothing is installed before the user agrees.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Plugins;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Plugins;
namespace OblaRo.Commands;

/// <summary>
/// The consent flow: pick a .ocpx package, install it and
/// enable it in one step.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IInstallPluginPackageCommand))]
public class InstallPluginPackageCommand : Command<object>, IInstallPluginPackageCommand
{
   /// <summary>
   /// Value is first read only after the package passes validation, so an invalid or cancelled pick
   /// never creates the registry.
   /// </summary>
   private readonly Lazy<IPluginRegistry> _registry;
   private readonly Func<IPluginInstallDialogViewModel> _consentDialogFactory;

   public InstallPluginPackageCommand(
      Lazy<IPluginRegistry> registry,
      Func<IPluginInstallDialogViewModel> consentDialogFactory,
      ICommandContext commandContext) : base(commandContext)
   {
      _registry = registry;
      _consentDialogFactory = consentDialogFactory;

      DisplayName = "Install Extension"; // not translated
      SearchHints = "plugin, extension, import, ocplugin, install";
   }

   /// <summary>
   /// The command is unavailable whenever the extensions feature flag is off.
   /// </summary>
   protected override bool CanExecuteOverride(object? parameter) => Globals.HasFeature_Extensions;

   protected override async Task<CommandResult> ExecuteOverride(object? parameter, IExecutionStatus status)
   {
      var filter = new FileFilterList();
      filter.Add(new FileFilter("OblaRo Extension", ".ocpx")); // not translated
      filter.Add(new FileFilter());

      var dialogResult = await CommandContext.NavigationService.ShowOpenFileDialog(filter, null, "Install Extension", false);
      // Only the first selected path is used below.
      if (!dialogResult.Result || (dialogResult.Paths.Count == 0))
         return CommandResult.Cancelled;

      var packagePath = dialogResult.Paths[0];

      // Validate before anything else: packages that can't be installed never reach
      // consent, much less the registry.
      var package = PluginPackage.Read(packagePath);
      if (!package.IsInstallable)
      {
         await CommandContext.NavigationService.ShowWarningDialog(
            "This package can't be installed:" + Str.Nl2 + string.Join(Str.Nl, package.Problems), "Install Extension", false);
         // Ends as Completed rather than Cancelled, as the policy block below does.
         return CommandResult.Completed;
      }

      // Refreshed before the block check and the lookup so both see current registry contents.
      _registry.Value.EnsureRefreshed();

      // Policy can veto the install outright.
      var blockedReason = _registry.Value.GetBlockReason(package.Manifest);
      if (blockedReason != null)
      {
         await CommandContext.NavigationService.ShowWarningDialog(
            $"'{package.Manifest.Name}' has been blocked and can't be installed." + Str.Nl2 + blockedReason, "Install Extension", false);
         return CommandResult.Completed;
      }

      // The Id match ignores case; existing is null when no installed plugin shares the Id.
      var existing = _registry.Value.Plugins.FirstOrDefault(p => string.Equals(p.Id, package.Manifest.Id, StringComparison.OrdinalIgnoreCase));

      var consent = _consentDialogFactory();
      consent.Configure(package, existing);
      // Any answer other than Yes cancels before the registry is touched.
      if (await consent.ShowDialog() != DialogResult.Yes)
         return CommandResult.Cancelled;

      var installed = _registry.Value.InstallPackage(packagePath);

      // The installed result may be null, so the manifest name is the fallback.
      status.Message = $"Installed '{installed?.Name ?? package.Manifest.Name}'.";
      CommandContext.Messenger.Notify($"Installed extension '{installed?.Name ?? package.Manifest.Name}' — its reports are in the Reports menu.", null);

      return CommandResult.Completed;
   }
}
