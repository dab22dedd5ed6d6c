namespace OblaRo.Data;

/// <summary>
/// A named value of type <typeparamref name="T"/> that can be read from and written to an owner
/// object, such as a record's data field.
/// </summary>
public interface IValueProvider<T>
{
    string Name { get; }

    object GetValue(object owner);

    void SetValue(object owner, object value);
}
