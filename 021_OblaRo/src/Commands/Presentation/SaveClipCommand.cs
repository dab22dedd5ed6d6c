/*
 * Enables clip saving only when the shown media is audiovisual, and delegates the save to the
 * shared annotation-record routine of its base class.
 */
using System.Threading.Tasks;
using System.Windows;
using OblaRo;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

// ReSharper disable once CheckNamespace
namespace OblaRo.Commands.Presentation
{
    [ServiceRegistration(CreationPolicy.Singleton)]
    public class SaveClipCommand : SaveAnnotationCommandBase, ISaveClipCommand
    {
        public SaveClipCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Save Clip";
            Category = CommandCategory.Playback;
            Priority = 1;

            // only affected by playback not annotation changed
            InvalidatesWhen.PlaybackStateChanged = true;
        }

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            // Base checks run first, so this override can only narrow when the command is
            // available, never widen it.
            if (!base.CanExecuteOverride(viewModel, caseContext))
            {
                return false;
            }

            if (Globals.HasFeature_Obsidian)
            {
                var shownMedia = GetShownMediaObsidian(viewModel);
                return shownMedia.HasAudiovisual;
            }

            // A null view model or source record makes the pattern test false rather than
            // throwing, as does any media other than an AudiovisualSegment.
            return viewModel?.Content.ActiveRecordSet.MediaSourceRecord?.FindL2Media() is AudiovisualSegment;
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            // Same call as SaveTreatmentCommand; the two commands differ only in their enablement
            // checks.
            return SaveAnnotationRecords(viewModel, true, caseContext, status);
        }
    }
}
