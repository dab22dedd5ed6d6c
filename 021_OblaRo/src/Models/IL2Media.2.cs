namespace OblaRo.Models;

/// <summary>
/// An L2 media record of type <typeparamref name="TSelf"/>.
/// </summary>
public interface IL2Media<TSelf, TParent, TChild> : IL2Media, IChildRecord<TSelf, TParent>, IParentRecord<TSelf, TChild>
    where TSelf : IL2Media<TSelf, TParent, TChild>
    where TParent : class, IRecord, IParent
    where TChild : class, IL3Media
{
}
