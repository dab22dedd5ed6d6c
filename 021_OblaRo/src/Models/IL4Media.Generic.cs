namespace OblaRo.Models;

/// <summary>
/// An L4 media record of type <typeparamref name="TSelf"/>.
/// </summary>
public interface IL4Media<TSelf, TParent> : IL4Media, IChildRecord<TSelf, TParent>
    where TSelf : IL4Media<TSelf, TParent>
    where TParent : class, IRecord, IParent
{
}
