/*
 * Builds case reports from a set of selected records. The parameter type carries those records
 * along with a ReportTypeSettings. Whether the command can run depends on a report context, built
 * from the settings and the case, accepting the records. Execution shows a dialog picked by the
 * settings type, and the settings that dialog returns drive the rest: report creation in the
 * case's reports folder, saving back into the app's reporting settings, and opening the output as
 * asked. Declining the dialog raises OperationCanceledException, which ends as a Cancelled result
 * with a notification.
 */
using Autofac;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Reporting;

namespace OblaRo.Commands
{
    /// <summary>
    /// Besides the records, the parameter holds Settings, which decides both which dialog is shown
    /// and how the report context is built.
    /// </summary>
    public class CreateReportCommandParameter : RecordCommandParameter, ICreateReportCommandParameter
    {
        //============================================================
        // Construction     
        //============================================================

        //============================================================
        public CreateReportCommandParameter()
        {
        }

        //============================================================
        public ReportTypeSettings               Settings                { get; set; }
    }
    //============================================================
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(ICreateReportCommand))]
    public class CreateReportCommand : RecordCommandBase<ICreateReportCommandParameter>, ICreateReportCommand
    {
        //============================================================
        public CreateReportCommand(
            Func<ReportTypeSettings, ICaseContext, IReportContext>  reportContextFactory,
            Func<ICaseContext, IDesignationsReportViewModel>        createDesignationReportModelFactory,
            Func<ICaseContext, IObjectionReportViewModel>           createObjectionReportModelFactory,
            ICommandContext                                         commandContext) : base(commandContext)
        {
            _createDesignationReportModelFactory = createDesignationReportModelFactory;
            _createObjectionReportModelFactory = createObjectionReportModelFactory;
            _reportContextFactory = reportContextFactory;
            DisplayName = "Create Report";
            IsLongRunning = true;
            HasResults = true;
        }

        //============================================================
        protected override bool CanExecuteOverride(ICreateReportCommandParameter? param, ICaseContext caseContext)
        {
            var settings = param?.Settings;

            // Without settings no report context can be built, so the command is unavailable.
            if(settings is null)
            {
                return false;
            }

            // Each record is replaced by the result of GetAttachmentOrSelf(true), and only
            // ICaseRecord instances are kept. A null parameter or null Records list yields null
            // here, and that disables the command.
            var records = param?.Records?.Select(r => r.GetAttachmentOrSelf(true)).ToReadOnlyWhereOfType<ICaseRecord>();

            if(records is null)
            {
                return false;
            }

            // A new context is built for every check; the decision rests entirely on its
            // HasValidRecords answer.
            var context = _reportContextFactory(settings, caseContext);

            return context.HasValidRecords(records);
        }

        //============================================================
        protected override async Task<CommandResult> ExecuteOverride(ICreateReportCommandParameter? param, ICaseContext caseContext, IExecutionStatus status)
        {
            try
            {
                // A null parameter falls back to an empty record array, so the dialog and report
                // context still get a non-null collection.
                var records = (param?.Records.Select(r => r.GetAttachmentOrSelf(true)).ToReadOnlyWhereOfType<ICaseRecord>()) ?? ReadOnlyArray<ICaseRecord>.Empty;

                // From here on, the settings returned by the dialog replace the ones in the
                // parameter.
                var settings = await ShowDialog(records, param?.Settings, caseContext, status);

                var reportsFolder = caseContext.CasePaths.ReportsFolder;

                // The reports folder is made sure to exist before the context writes reports into
                // it.
                CommandContext.FileManager.EnsureFolder(reportsFolder);

                var context = _reportContextFactory(settings, caseContext);
                var paths = await context.CreateReports(records, status);

                // The settings chosen in the dialog are copied into the app-wide reporting
                // settings, so they can be read back later through AppSettings.
                settings.CopyTo(CommandContext.AppSettings.Reporting, true);

                if (settings.ShowInFilesystem)
                {
                    // Only the first returned path that is an existing file is revealed in the
                    // shell. If none qualifies, nothing is shown.
                    var path = paths.FirstOrDefault(CommandContext.FileManager.IsFile);

                    if (path is not null)
                    {
                        CommandContext.FileManager.OpenInShell(path);
                    }
                }

                if (settings.ShowInViewer)
                {
                    // Unlike the shell option, this opens every returned path, one after another.
                    foreach (var path in paths)
                    {
                        CommandContext.FileManager.OpenInDefaultApp(path);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                CommandContext.Messenger.Notify("Report cancelled.");
                // Only cancellation is caught here; any other exception propagates out of the
                // task.
                return CommandResult.Cancelled;
            }

            return CommandResult.Completed;
        }

        //============================================================
        private async Task<ReportTypeSettings> ShowDialog(IReadOnlyArray<ICaseRecord> records, ReportTypeSettings? settings, ICaseContext caseContext, IExecutionStatus status)
        {
            // An ObjectionReportSettings goes to the objection dialog. Every other value, null
            // included, goes to the designation dialog, which gets it as its initial settings.
            if(settings is ObjectionReportSettings objSettings)
            {
                var ovm = _createObjectionReportModelFactory(caseContext);

                ovm.Records = records;
                ovm.InitialSettings = objSettings;

                // Any dialog result other than Yes is treated as a cancel. The exception unwinds
                // to ExecuteOverride, which reports it.
                if(await ovm.ShowDialog() != DialogResult.Yes)
                {
                    throw new OperationCanceledException();
                }

                // The status title takes the dialog's display name, or an empty string if that is
                // null.
                status.Title = ovm.DisplayName ?? string.Empty;

                return ovm.OutputSettings;
            }
            else
            {
                var vm = _createDesignationReportModelFactory(caseContext);
           
                vm.Records = records;
                vm.InitialSettings = settings;

                if(await vm.ShowDialog() != DialogResult.Yes)
                {
                    throw new OperationCanceledException();
                }

                status.Title = vm.DisplayName ?? string.Empty;
                
                return vm.OutputSettings;
            }
        }


        //============================================================
        private readonly Func<ICaseContext, IObjectionReportViewModel>       _createObjectionReportModelFactory;
        private readonly Func<ICaseContext, IDesignationsReportViewModel>    _createDesignationReportModelFactory;
        /// <summary>
        /// Used both to check whether the command can run and to produce the reports, so both paths
        /// build the context the same way.
        /// </summary>
        private readonly Func<ReportTypeSettings, ICaseContext, IReportContext> _reportContextFactory;

        //============================================================
        // Members
        //============================================================

        //============================================================
        // Properties
    }
}
