namespace OblaRo.Data;

/// <summary>
/// The list an <see cref="ISerializable"/> fills with its fields, each level of the class
/// hierarchy through <see cref="ForType{TOwner}"/>.
/// </summary>
public interface IDataFields
{
    /// <summary>
    /// Starts adding fields read and written through an owner of type <typeparamref name="TOwner"/>.
    /// </summary>
    DataFieldList.TypedFields<TOwner> ForType<TOwner>();
}
