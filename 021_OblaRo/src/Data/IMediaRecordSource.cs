namespace OblaRo.Data;

/// <summary>
/// The source of media records (one of the L1 to L4 media tables).
/// </summary>
public interface IMediaRecordSource : IRecordSource
{
}
