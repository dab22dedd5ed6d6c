namespace OblaRo.Models;

/// <summary>
/// A clip record built on IL3Media that can tell whether its name is default.
/// </summary>
public interface IClipRecord : IL3Media
{
    bool HasDefaultName();
}
