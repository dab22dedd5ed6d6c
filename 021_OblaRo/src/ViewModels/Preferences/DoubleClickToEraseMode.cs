/*
 * Names three settings for double-click erasing: Never, WhenSameToolIsSelected or Always.
 */
namespace OblaRo.ViewModels.Preferences
{
	public enum DoubleClickToEraseMode
	{
		Never,
		WhenSameToolIsSelected,
		Always
	}
}
