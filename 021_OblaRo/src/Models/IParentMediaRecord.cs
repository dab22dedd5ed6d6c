namespace OblaRo.Models;

/// <summary>
/// A media record with child media records (L1 to L3 media).
/// </summary>
public interface IParentMediaRecord : IParentRecord, IMediaRecord
{
}
