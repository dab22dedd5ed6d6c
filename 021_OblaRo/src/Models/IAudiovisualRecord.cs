namespace OblaRo.Models;

/// <summary>
/// An audiovisual file registered in the case.
/// </summary>
public interface IAudiovisualRecord : IL1MediaWithFile
{
}
