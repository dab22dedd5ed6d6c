/*
 * Serializable text formatting: font family, size, weight, italic, strike-through, underline and
 * alignment. Each setter raises Changed followed by PropertyChanged only when SetProperty reports
 * a new value, which lets owners such as TextStyle listen to a single Changed event. Equivalence
 * compares every formatting value, and FontVariant folds weight and italic into one font variant.
 */
using System;
using OblaRo.Spatial;
using OblaRo.Data;

namespace OblaRo.Drawing
{
  public class TextFormat : SerializableObject<TextFormat>, ITextFormat, IEquivalence
  {
    #region Events

    public event EventHandler Changed;

    #endregion Events

    #region Constructors

    public TextFormat() : base(default(DataObjectType))
    {
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// The names registered here are the serialized keys, so renaming a property changes the stored
    /// format.
    /// </summary>
    protected override void FillSerializableFields(IDataFields fields)
    {
      base.FillSerializableFields(fields);
      fields
        .ForType<TextFormat>()
        .Add<string>(nameof(FontFamily), r => r.FontFamily, (r, v) => r.FontFamily = v)
        .Add<float>(nameof(FontSize), r => r.FontSize, (r, v) => r.FontSize = v)
        .Add<TextWeight>(nameof(Weight), r => r.Weight, (r, v) => r.Weight = v)
        .Add<bool>(nameof(IsItalic), r => r.IsItalic, (r, v) => r.IsItalic = v)
        .Add<bool>(nameof(IsStrikeThrough), r => r.IsStrikeThrough, (r, v) => r.IsStrikeThrough = v)
        .Add<bool>(nameof(IsUnderlined), r => r.IsUnderlined, (r, v) => r.IsUnderlined = v)
        .Add<TextAlign>(nameof(Alignment), r => r.Alignment, (r, v) => r.Alignment = v);
    }

    /// <summary>
    /// A null other is never equivalent. Weight, the three flags and alignment must match exactly;
    /// FontFamily uses C# string equality, which is ordinal and case-sensitive, so "Arial" and
    /// "arial" differ.
    /// </summary>
    public bool IsEquivalent(ITextFormat other, Tolerance tolerance)
    {
      if (other == null)
        return false;

      if (other.Weight != Weight || other.IsItalic != IsItalic || other.IsStrikeThrough != IsStrikeThrough || other.IsUnderlined != IsUnderlined)
        return false;
      if (FontFamily != other.FontFamily || !FontSize.IsEquivalent(other.FontSize, tolerance) || other.Alignment != Alignment)
        return false;

      if (FontSize != other.FontSize)
        return false;

      // All requirements passed
      return true;
    }

    protected virtual void OnChanged()
    {
      Notifier.RaiseEvent(Changed);
    }

    #endregion Methods

    #region Properties

    public string FontFamily
    {
      get { return _fontFamily; }
      set
      {
        if (!Notifier.SetProperty(ref _fontFamily, value, out var previous, nameof(FontFamily)))
          return;
        OnChanged();
        OnPropertyChanged(nameof(FontFamily));
      }
    }

    public float FontSize
    {
      get { return _fontSize; }
      set
      {
        if (!Notifier.SetProperty(ref _fontSize, value, out var previous, nameof(FontSize)))
          return;
        OnChanged();
        OnPropertyChanged(nameof(FontSize));
      }
    }

    /// <summary>
    /// Any enum value is accepted; ToFontVariant maps values it does not list to the normal
    /// variant.
    /// </summary>
    public TextWeight Weight
    {
      get { return _weight; }
      set
      {
        if (!Notifier.SetProperty(ref _weight, value, out var previous, nameof(Weight)))
          return;
        OnChanged();
        OnPropertyChanged(nameof(Weight));
      }
    }

    public bool IsItalic
    {
      get { return _isItalic; }
      set
      {
        if (!Notifier.SetProperty(ref _isItalic, value, out var previous, nameof(IsItalic)))
          return;
        OnChanged();
        OnPropertyChanged(nameof(IsItalic));
      }
    }

    public bool IsStrikeThrough
    {
      get { return _isStrikeThrough; }
      set
      {
        if (!Notifier.SetProperty(ref _isStrikeThrough, value, out var previous, nameof(IsStrikeThrough)))
          return;
        OnChanged();
        OnPropertyChanged(nameof(IsStrikeThrough));
      }
    }

    public bool IsUnderlined
    {
      get { return _isUnderlined; }
      set
      {
        if (!Notifier.SetProperty(ref _isUnderlined, value, out var previous, nameof(IsUnderlined)))
          return;
        OnChanged();
        OnPropertyChanged(nameof(IsUnderlined));
      }
    }

    public TextAlign Alignment
    {
      get { return _alignment; }
      set
      {
        if (!Notifier.SetProperty(ref _alignment, value, out var previous, nameof(Alignment)))
          return;
        OnChanged();
        OnPropertyChanged(nameof(Alignment));
      }
    }

    /// <summary>
    /// Derived on each read from Weight and IsItalic; it is neither stored nor registered for
    /// serialization.
    /// </summary>
    public Media.FontVariant FontVariant
      => Weight.ToFontVariant(IsItalic);
    
    /// <summary>
    /// Defaults: null family, size 0, normal weight, no decorations and the enum's default
    /// alignment.
    /// </summary>
    private string _fontFamily;
    private float _fontSize;
    private TextWeight _weight = TextWeight.Normal;
    private bool _isItalic;
    private bool _isStrikeThrough;
    private bool _isUnderlined;
    private TextAlign _alignment;

    #endregion Properties
  }
}
