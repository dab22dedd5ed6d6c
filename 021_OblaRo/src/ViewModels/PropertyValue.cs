/*
 * Base display item for the properties view: a fixed name and a text value, with constructors that
 * format typed values into that text. A null value of any type becomes the empty string. Value and
 * Index raise change notifications through the Notifier.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public class PropertyValue : ObservableObject
{
    #region Constructors

    public PropertyValue(string fieldName, int? value)
        : this(fieldName, value?.ToString())
    {
    }

    /// <summary>
    /// "0.##" keeps at most two decimals, for example 3.14159 becomes "3.14" and 2.0 becomes "2".
    /// </summary>
    public PropertyValue(string fieldName, double? value)
        : this(fieldName, value?.ToString("0.##"))
    {
    }

    /// <summary>
    /// Days are not shown: hh is the hour part, so 26 hours 5 seconds becomes "02:00:05.00".
    /// </summary>
    public PropertyValue(string fieldName, TimeSpan? value)
        : this(fieldName, value?.ToString(@"hh\:mm\:ss\.ff"))
    {
    }

    public PropertyValue(string fieldName, DateTime? value)
        : this(fieldName, value?.ToString())
    {
    }

    public PropertyValue(string fieldName, bool? value)
        : this(fieldName, value?.ToString())
    {
    }

    public PropertyValue(string fieldName, PageLine? value)
        : this(fieldName, value?.ToString())
    {
    }

    public PropertyValue(string fieldName, string? value)
    {
        this.Name = fieldName;
        this._value = value ?? String.Empty;
    }

    #endregion

    #region Properties

    public string ShowPopupCaption { get; protected set; } = "Change";

    /// <summary>
    /// False by default; subclasses turn this and the other flags on.
    /// </summary>
    public bool CanEditAsText { get; protected set; }

    public string Name { get; }

    public bool IsWriteable { get; protected set; }

    public bool HasPopupEditor { get; protected set; }

    private string _value;
    public virtual string Value
    {
        get => this._value;
        set => this.Notifier.SetProperty(ref this._value, value);
    }

    private int _index;
    public int Index
    {
        get => this._index;
        set => this.Notifier.SetProperty(ref this._index, value);
    }
    #endregion
}
