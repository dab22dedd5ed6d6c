namespace OblaRo.Models;

/// <summary>
/// An L2 media record of type <typeparamref name="TSelf"/>; like an L1 document, it is admitted into evidence on its own.
/// </summary>
public interface IL2Media<TSelf, TParent, TChild> : IL2Media, IChildRecord<TSelf, TParent>, IParentRecord<TSelf, TChild>, IAdmittableRecord
    where TSelf : IL2Media<TSelf, TParent, TChild>
    where TParent : class, IRecord, IParent
    where TChild : class, IL3Media
{
}
