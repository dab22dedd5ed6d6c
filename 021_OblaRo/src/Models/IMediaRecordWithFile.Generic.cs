namespace OblaRo.Models;

/// <summary>
/// A media record whose file opens as a <typeparamref name="TFile"/>.
/// </summary>
public interface IMediaRecordWithFile<TFile> : IMediaRecordWithFile
{
}
