/*
 * Contract for a dialog wizard that turns scripts and text into a list of line view models and
 * validates every line in one call. A line can be built from text or from a script. Lines can also
 * be built in bulk, asynchronously, from a script read through a repository read context. The
 * wizard offers the script, deposition and highlighter options a line may refer to. InsertionIndex
 * can be set, while CurrentLineIndex is read-only.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations
{
    public interface IDesignationsWizardViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
    {
        void ResetFilters();

        Task AddScript(DesignationScript script);
        Task AddScripts(IReadOnlyArray<DesignationScript> scripts);

        IDesignationsWizardLineViewModel CreateLine(string text);

        IDesignationsWizardLineViewModel CreateLine(DesignationScript list);

        Task<IReadOnlyArray<IDesignationsWizardLineViewModel>> CreateLines(DesignationScript script, IRepositoryReadContext repo);

        bool ValidateLines();

        /// <summary>
        /// The event is declared nullable, so code that raises it must allow for there being no
        /// subscribers.
        /// </summary>
        event EventHandler? LinesRequested;

        int InsertionIndex { get; set; }

        int CurrentLineIndex { get; }

        IReadOnlyArray<string?> NonScriptIds { get; }

        IObservableList<IDesignationsWizardLineViewModel> Lines { get; }

        IReadOnlyArray<RecordOption<DesignationScript>> ScriptOptions { get; }
        IReadOnlyArray<RecordOption<Deposition>> DepositionOptions { get; }
        IReadOnlyArray<RecordOption<Highlighter>> HighlighterOptions { get; }

        IReadOnlyArray<Deposition> Depositions { get; }
        IReadOnlyArray<Highlighter> Highlighters { get; }

        bool SuppressInstructions { get; set; }
        bool ShowInstructions { get; set; }
    }
}
