namespace OblaRo.Models;

/// <summary>
/// An L1 media record of type <typeparamref name="TSelf"/> with children of type <typeparamref name="TChild"/>.
/// </summary>
public interface IL1Media<TSelf, TChild> : IL1Media, IParentRecord<TSelf, TChild>
    where TSelf : IL1Media<TSelf, TChild>
    where TChild : class, IL2Media
{
}
