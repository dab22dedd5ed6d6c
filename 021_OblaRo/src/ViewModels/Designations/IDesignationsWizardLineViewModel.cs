/*
 * Contract for one line of wizard text. The SetAs methods classify the line as a designation,
 * highlighter, deposition, script or unknown, and it is then checked with Validate. Besides its
 * own record, each line carries an effective highlighter and an effective deposition, and both can
 * be set apart from that record. Validate returns a bool, and the Error and Warning strings hold
 * messages that back HasError and HasWarning.
 */
using OblaRo.Models;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations
{
    public interface IDesignationsWizardLineViewModel : IViewModel
    {
        bool Validate();
        void SetAsDesignation(Designation designation);
        void SetAsHighlighter(Highlighter highlighter);
        void SetAsDeposition(Deposition deposition);
        void SetAsScript(DesignationScript script);
        void ReplaceScript(DesignationScript script);
        void SetAsUnknown();

        ITranscriptToolkit TranscriptToolkit { get; }
        
        string? Text { get; set; }

        Highlighter? Highlighter { get; }
        Deposition? Deposition { get; }
        Designation? Designation { get; }
        DesignationScript? ScriptRecord { get; }

        Highlighter? EffectiveHighlighter { get; set; }
        Deposition? EffectiveDeposition { get; set; }

        bool IsIgnored { get; }
        bool IsDeposition { get; }
        bool IsScript { get; }
        bool IsDesignation { get; }
        bool IsHighlighter { get; }
        bool HasValidated { get; }
        bool HasError { get; }
        bool HasWarning { get; }

        string? Error { get; set; }
        string? Warning { get; set; }

        DesignationWizardLineType Type { get; }
    }
}
