/*
 * Base for serializable media attribute sets, plus a concrete form that adds no fields.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public sealed class MediaAttributes : MediaAttributes<MediaAttributes>;

public abstract class MediaAttributes<TSelf> : SerializableObject<TSelf>, IMediaAttributes where TSelf : MediaAttributes<TSelf>, new()
{
    protected MediaAttributes() : base(default)
    {
    }
}
