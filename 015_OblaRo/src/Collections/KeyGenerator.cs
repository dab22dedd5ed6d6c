namespace OblaRo.Collections;

/// <summary>
/// A method that produces a key for an item.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
/// <typeparam name="TKey">Key type.</typeparam>
/// <param name="item">The item for which to generate a key.</param>
/// <param name="key">The generated key, if one is generated.</param>
/// <returns>True if a key was generated; otherwise false.</returns>
public delegate bool KeyGenerator<T, TKey>(T item, out TKey key);
