/*
 * Lists the kinds a designation wizard line can take; Unknown is the zero default.
 */
namespace OblaRo.ViewModels.Designations;

public enum DesignationWizardLineType {
	Unknown,
	Designation,
	Deposition,
	Script,
	Highlighter
}
