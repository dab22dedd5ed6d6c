namespace OblaRo.Models;

/// <summary>
/// An L2 media record that annotations (treatments, clips) can be made on.
/// </summary>
public interface IAnnotateableRecord : IL2Media
{
}
