using OblaRo.Data;

namespace OblaRo;

/// <summary>
/// A serializable object with a parameterless constructor, so it can be created when read.
/// </summary>
public abstract class SerializableObject<TSelf> : SerializableBase<TSelf>
    where TSelf : SerializableObject<TSelf>, new()
{
    protected SerializableObject(DataObjectType serializingType = DataObjectType.None)
        : base(serializingType)
    {
    }

    public override TSelf? CloneEmpty() => new();
}
