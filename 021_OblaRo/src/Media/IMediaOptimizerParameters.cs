namespace OblaRo.Media;

/// <summary>
/// The settings of one kind of media optimization, chosen in the optimize media dialog.
/// </summary>
public interface IMediaOptimizerParameters
{
}
