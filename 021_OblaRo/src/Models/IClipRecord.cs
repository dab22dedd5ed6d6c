namespace OblaRo.Models;

/// <summary>
/// A clip record built on IL3Media, timed by its limit, that can tell whether its name is default.
/// </summary>
public interface IClipRecord : IL3Media, IHasLimit
{
    bool HasDefaultName();
}
