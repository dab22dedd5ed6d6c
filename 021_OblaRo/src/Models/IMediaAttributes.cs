namespace OblaRo.Models;

/// <summary>
/// The attributes stored with a media record (in its Options field).
/// </summary>
public interface IMediaAttributes : Data.ISerializable
{
}
