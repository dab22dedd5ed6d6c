/*
 * Lists the actions a tick may call for; None, being zero, is the default value.
 */
namespace OblaRo.ViewModels.Designations;

internal enum TuneTickAction
{
	None = 0,
	StopPreview = 1,
	ClampPosition = 2,
	StopAtClampEnd = 3
}
