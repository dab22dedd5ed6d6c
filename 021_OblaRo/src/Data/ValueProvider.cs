namespace OblaRo.Data;

/// <summary>
/// A named value read and written through delegates on an owner of type <typeparamref name="TOwner"/>.
/// </summary>
public class ValueProvider<TOwner, TValue> : IValueProvider<TValue>
{
    private readonly Func<TOwner, TValue> _get;
    private readonly Action<TOwner, TValue> _set;

    public ValueProvider(Func<TOwner, TValue> get, Action<TOwner, TValue> set, string name)
    {
        _get = get;
        _set = set;
        Name = name;
    }

    public string Name { get; }

    public object GetValue(object owner) => _get((TOwner)owner)!;

    public void SetValue(object owner, object value) => _set((TOwner)owner, (TValue)value);
}
