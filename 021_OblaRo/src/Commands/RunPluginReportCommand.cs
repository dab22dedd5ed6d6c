/*
 * Runs a plugin's report entry in two stages. When the report names a settings form, the form file
 * is read from the plugin's folder, parsed and shown in a dialog whose JSON answer becomes the
 * settings. Otherwise the settings stay as "{}". The registry then runs the report with those
 * settings and a context built from the selection, and its progress reports drive the status.
 * Missing or invalid forms and failed runs all go through Failed, while cancellation returns
 * Cancelled.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Plugins;
using OblaRo.Properties;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Commands
{
	/// <summary>
	/// Runs a contributed report entry from a plugin: collects its settings (through the contributed
	/// form, when there is one, in a dialog), then runs its script showing live progress.
	/// </summary>
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRunPluginReportCommand))]
	public class RunPluginReportCommand : Command<PluginReportMenuItem>, IRunPluginReportCommand
	{
		/// <summary>
		/// Resolved only inside the try block, so the registry is never created when the form is
		/// missing or invalid or the dialog is cancelled.
		/// </summary>
		private readonly Lazy<IPluginRegistry> _registry;
		private readonly Func<IPluginFormDialogViewModel> _formDialogFactory;

		public RunPluginReportCommand(Lazy<IPluginRegistry> registry,
			Func<IPluginFormDialogViewModel> formDialogFactory,
			ICommandContext commandContext)
			: base(commandContext)
		{
			this._registry = registry;
			this._formDialogFactory = formDialogFactory;
			this.DisplayName = "Run Extension Report";
			this.IsLongRunning = true;
			this.IncludeInSearch = false;
		}

		protected override bool CanExecuteOverride(PluginReportMenuItem parameter)
		{
			return Globals.HasFeature_Extensions;
		}

		protected override async Task<CommandResult> ExecuteOverride(PluginReportMenuItem parameter, IExecutionStatus status)
		{
			// A null menu item ends the command as completed and reports no error.
			if (parameter == null)
				return CommandResult.Completed;

			InstalledPlugin plugin = parameter.Plugin;
			PluginReportContribution report = parameter.Report;
			// This empty JSON object is passed to the script whenever the report has no settings
			// form.
			string settingsJson = "{}";

			// The contributed form, when there is one, collects the settings before it runs;
			// cancelling the dialog runs nothing.
			if (report.SettingsForm != null)
			{
				string formPath = Path.Combine(plugin.Folder, report.SettingsForm);
				if (!File.Exists(formPath))
					return Failed(status, $"Settings form '{report.SettingsForm}' not found in the extension folder.");

				string formParseError;
				// TryParse signals failure by returning null and puts the reason in
				// formParseError, which is copied into the failure message.
				PluginFormDefinition definition = PluginFormDefinition.TryParse(await File.ReadAllTextAsync(formPath), out formParseError);
				if (definition == null)
					return Failed(status, $"Settings form '{report.SettingsForm}' is not valid JSON: {formParseError}");

				var dialog = this._formDialogFactory();
				// The report name is used when set and the plugin name otherwise, the same
				// fallback later used for the status title.
				dialog.DisplayName = report.Name ?? plugin.Name;
				dialog.Definition = definition;

				if (await dialog.ShowDialog() != DialogResult.Yes)
					return CommandResult.Cancelled;

				settingsJson = dialog.SettingsJson;
			}

			status.Title = report.Name ?? plugin.Name;
			status.Message = "Running…";

			try
			{
				IPluginRegistry registry = this._registry.Value;

				// The run context carries the selection the entry was invoked on.
				string contextJson = PluginRunContext.ToJson(plugin.Manifest.ExtensionKind, parameter.Selection);

				PluginRunResult result = await registry.RunReport(plugin, report, settingsJson, (fraction, message) =>
				{
					// A null message keeps the previous text, so "Running…" stays shown until the
					// script sends its own message.
					status.PercentComplete = (float)fraction;
					if (message != null)
						status.Message = message;
				}, null, status.CancellationToken, contextJson);

				// The script's output text becomes the failure message shown in the status.
				if (!result.Success)
					return Failed(status, result.Output);

				status.Message = "Done.";
				return CommandResult.Completed;
			}
			catch (OperationCanceledException)
			{
				// An OperationCanceledException from the run, such as one raised through the
				// status cancellation token, ends the command as cancelled rather than failed.
				return CommandResult.Cancelled;
			}
		}

		/// <summary>
		/// Shared failure path. It shows the message in the status, marks exceptions as handled,
		/// and wraps the same text in an InvalidOperationException for the result.
		/// </summary>
		private static CommandResult Failed(IExecutionStatus status, string message)
		{
			status.Message = message;
			status.AreExceptionsHandled = true;
			return CommandResult.FromHandledException(new InvalidOperationException(message));
		}
	}
}
