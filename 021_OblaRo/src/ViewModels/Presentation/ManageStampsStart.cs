/*
 * Names the action a stamp dialog can open with; None is the zero default.
 */
namespace OblaRo.ViewModels.Presentation
{
	public enum ManageStampsStart
	{
		None,
		AddSvgStamp,
		ImportSvgFile,
		AddTextStamp
	}
}
