using Autofac;
using OblaRo.Commands;
using OblaRo.Plugins;
using OblaRo.Threading;
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Tests.Core;

/// <summary>A script's settings form, answered in its dialog as the form view's inputs set its fields, handed to the script.</summary>
public class PluginFormJobsTests
{
    /// <summary>RunPluginReportCommand behind its licence gate, as the Reports menu runs an installed extension's report.</summary>
    sealed class RunReport(Lazy<IPluginRegistry> registry, Func<IPluginFormDialogViewModel> form, ICommandContext context)
        : RunPluginReportCommand(registry, form, context)
    {
        public Task<CommandResult> Run(PluginReportMenuItem item) => ExecuteOverride(item, new ExecutionStatus());
    }

    [Fact]
    public async Task AFormAnsweredWithATextAYesNoAndAChoiceHandsThoseValuesToTheScript()
    {
        using var app = new CoreApp(shell => shell.RegisterType<RunReport>());
        using var held = await app.OpenNewCase("Smith v Jones");
        // An extension whose report has a settings form, packaged as the studio exports one and installed from the package.
        var package = Directory.CreateDirectory(Path.Combine(app.Folder, "witness-summary")).FullName;
        File.WriteAllText(Path.Combine(package, "manifest.json"), """
            { "id": "witness-summary", "name": "Witness Summary", "version": "1.0", "permissions": ["output:write"],
              "contributes": { "reports": [{ "id": "summary", "name": "Witness Summary", "entry": "generateReport", "settingsForm": "form.json" }] } }
            """);
        File.WriteAllText(Path.Combine(package, "form.json"), """
            { "title": "Summary Options", "fields": [
                { "name": "heading", "label": "Heading", "type": "string", "default": "Witnesses" },
                { "name": "landscape", "label": "Landscape", "type": "boolean", "default": false },
                { "name": "format", "label": "Format", "type": "choice", "choices": ["PDF", "Word", "Text"] } ] }
            """);
        File.WriteAllText(Path.Combine(package, "main.js"), "function generateReport(settings) {"
            + " oblaro.output.saveText('summary.txt', [settings.heading, settings.landscape, settings.format].join('|')); }");
        PluginPackage.Export(package, package + PluginPackage.FileExtension);
        var plugin = app.Get<IPluginRegistry>().InstallPackage(package + PluginPackage.FileExtension);
        // The user types the heading, ticks the box and picks a format, as the form's text box, check box and combo box set them, then OK.
        app.Navigation.Answer = dialog => dialog is PluginFormDialogViewModel form ? RecordEditJobsTests.Accept(form, () =>
        {
            form.Fields.Single(f => f.Label == "Heading").StringValue = "Doe deposition";
            form.Fields.Single(f => f.Label == "Landscape").BoolValue = true;
            form.Fields.Single(f => f.Label == "Format").SelectedChoice = "Text";
        }) : null;

        var result = await app.Get<RunReport>().Run(new PluginReportMenuItem(plugin, plugin.Manifest.Reports.Single()));

        Assert.True(result.IsCompleted, result.HandledException?.Message);
        Assert.Equal("Doe deposition|true|Text", File.ReadAllText(Path.Combine(held.CasePaths.ReportsFolder, "summary.txt")));
    }
}
