namespace OblaRo.Models;

/// <summary>
/// An L3 media record of type <typeparamref name="TSelf"/>.
/// </summary>
public interface IL3Media<TSelf, TParent, TChild> : IL3Media, IChildRecord<TSelf, TParent>, IParentRecord<TSelf, TChild>
    where TSelf : IL3Media<TSelf, TParent, TChild>
    where TParent : class, IRecord, IParent
    where TChild : class, IL4Media
{
}
