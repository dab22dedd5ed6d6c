/*
 * Wraps another data object so its format list names only FileDrop, while every read, presence
 * check and store goes unchanged to the wrapped object; the wrapper holds no data of its own.
 */
using System;
using System.Windows;

namespace OblaRo.Services;

/// <summary>
/// Advertises <see cref="DataFormats.FileDrop"/> as the only format of the wrapped data
/// object. Every data access and data store is delegated to the wrapped object.
/// </summary>
public sealed class FileDropOnlyDataObject : IDataObject
{
    public FileDropOnlyDataObject(IDataObject inner)
    {
        // A null argument throws here, so Inner is never null and every delegating member can call
        // it without a check.
        Inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public IDataObject Inner { get; }

    public string[] GetFormats() =>
        [DataFormats.FileDrop];

    /// <summary>
    /// The autoConvert flag is ignored, so this gives the same single-entry list as the
    /// parameterless overload.
    /// </summary>
    public string[] GetFormats(bool autoConvert) =>
        [DataFormats.FileDrop];

    public object? GetData(string format) =>
        Inner.GetData(format);

    public object? GetData(Type format) =>
        Inner.GetData(format);

    public object? GetData(string format, bool autoConvert) =>
        Inner.GetData(format, autoConvert);

    /// <summary>
    /// Presence checks are not filtered, so this can report true for a format that GetFormats never
    /// lists.
    /// </summary>
    public bool GetDataPresent(string format) =>
        Inner.GetDataPresent(format);

    public bool GetDataPresent(Type format) =>
        Inner.GetDataPresent(format);

    public bool GetDataPresent(string format, bool autoConvert) =>
        Inner.GetDataPresent(format, autoConvert);

    /// <summary>
    /// Data stored through the wrapper lands in the wrapped object, but the advertised list stays
    /// FileDrop alone.
    /// </summary>
    public void SetData(object? data) => Inner.SetData(data);

    public void SetData(string format, object? data) => Inner.SetData(format, data);

    public void SetData(Type format, object? data) => Inner.SetData(format, data);

    public void SetData(string format, object? data, bool autoConvert) =>
        Inner.SetData(format, data, autoConvert);
}
