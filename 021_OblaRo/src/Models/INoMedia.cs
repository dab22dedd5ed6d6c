namespace OblaRo.Models;

/// <summary>
/// The child type of a media record that has no children.
/// </summary>
public interface INoMedia : IL3Media, IL4Media
{
}
