/*
 * Declares the stamp manager: a list of stamp definitions with one nullable selection, an SVG or
 * text editor with font, border, bold and italic, and an editor error; actions add, duplicate,
 * import, remove, reorder and reset stamps.
 */
using OblaRo.Presentation.Stamps;

namespace OblaRo.ViewModels.Presentation
{
	public interface IManageStampsDialogViewModel : IDialogViewModel
	{
		/// <summary>
		/// Sets the action the dialog opens with; None is the zero default.
		/// </summary>
		ManageStampsStart StartWith { get; set; }

		/// <summary>
		/// Holds the settings being edited.
		/// </summary>
		StampAnnotationSettings Draft { get; }

		ObservableList<StampDefinition> Stamps { get; }

		StampDefinition? SelectedStamp { get; set; }

		string? SelectedName { get; set; }

		bool HasSelection { get; }

		bool IsEmpty { get; }

		bool CanRename { get; }

		bool CanMoveSelectedUp { get; }

		bool CanMoveSelectedDown { get; }

		bool IsSvgSelected { get; }

		bool IsTextSelected { get; }

		/// <summary>
		/// Only one of SvgText or StampText applies, depending on whether an SVG or a text stamp is
		/// selected.
		/// </summary>
		string? SvgText { get; set; }

		string? StampText { get; set; }

		bool IsBold { get; set; }

		bool IsItalic { get; set; }

		Options<string> Fonts { get; }

		Option<string>? SelectedFont { get; set; }

		Options<TextStampBorder> Borders { get; }

		Option<TextStampBorder>? SelectedBorder { get; set; }

		string? EditorError { get; }

		bool HasEditorError { get; }

		void AddSvgStamp();

		void AddTextStamp();

		void DuplicateSelected();

		Task ImportSvgFile();

		Task Remove();

		void MoveSelectedUp();

		void MoveSelectedDown();

		Task ResetToDefaultStamps();
	}
}
