namespace OblaRo.Models;

/// <summary>
/// A child media record whose attributes are of type <typeparamref name="TAttr"/>.
/// </summary>
public interface IChildMediaRecord<TAttr> : IChildMediaRecord, IMediaRecord<TAttr>
    where TAttr : class, IMediaAttributes
{
}
