/*
 * Fills read-only text for the dialog that confirms installing a plugin package, taking it from
 * the package manifest and any existing install. Configure sets the display name, an identity
 * line, a kind summary, sorted permission descriptions and the update flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Plugins;

namespace OblaRo.ViewModels.Plugins;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPluginInstallDialogViewModel))]
public class PluginInstallDialogViewModel
    : DialogViewModelBase, IPluginInstallDialogViewModel
{
    public PluginInstallDialogViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Install Extension";
        YesOkCaption = "Install";
    }

    public string PluginName { get; private set; } = "";

    public string IdentityText { get; private set; } = "";

    public string KindText { get; private set; } = "";

    public string Description { get; private set; } = "";

    public IReadOnlyList<string> Permissions { get; private set; } = Array.Empty<string>();

    public string UpdateText { get; private set; } = "";

    public bool HasDescription => Description.Length > 0;

    public bool HasPermissions => Permissions.Count > 0;

    public bool IsUpdate { get; private set; }

    public void Configure(PluginPackageInfo package, InstalledPlugin? existingInstall)
    {
        var manifest = package.Manifest;

        // Falls back to the manifest Id, and then to the fixed text "Extension".
        PluginName = manifest.Name ?? manifest.Id ?? "Extension";
        // A missing version is shown as "?", for example "id — version ?".
        IdentityText = $"{manifest.Id} — version {manifest.Version ?? "?"}";
        Description = manifest.Description ?? "";

        // Input media types are sorted by their text. An empty set produces "Export, for any
        // selection" or "Report, for any selection".
        var inputs = manifest.InputMediaTypeSet.Select(t => t.ToString()).Order().ToArray();
        KindText = (manifest.ExtensionKind == ExtensionKind.Export ? "Export" : "Report")
            + (inputs.Length == 0 ? ", for any selection" : ", for: " + string.Join(", ", inputs));

        // Permissions are sorted and then described according to the extension kind.
        Permissions = manifest.PermissionSet
            .Order()
            .Select(permission => PluginPermissionNames.Describe(permission, manifest.ExtensionKind))
            .ToArray();

        // Any existing install counts as an update.
        IsUpdate = existingInstall != null;
        UpdateText = existingInstall == null
            ? ""
            : "This replaces the version of this extension that is already installed.";
    }
}
