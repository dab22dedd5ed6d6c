/*
 * Filled style that also owns a TextFormat. The Format setter moves a Changed subscription between
 * formats, so editing any format value raises the style's Changed event; the format also takes
 * part in serialization, equivalence and transforms, where the font size is scaled by the matrix.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;
using System;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Drawing;

namespace OblaRo.Drawing
{
  public class TextStyle : FilledStyle
  {
    public TextStyle()
    {
      // Assigning through the setter subscribes to the new format's Changed event.
      Format = new TextFormat();
      _format = Format;
    }

    public override Style CloneEmpty() => new TextStyle();

    /// <summary>
    /// For callers that edited Format in place and need PropertyChanged for Format without
    /// replacing it.
    /// </summary>
    public void RaiseFormatPropertyChanged() => OnPropertyChanged(nameof(Format));

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
      if (!base.IsEquivalent(other, tolerance))
        return false;

      if (!(other is TextStyle textStyle))
        return false;

      return textStyle.Format.IsEquivalent(Format, tolerance);
    }

    public override Style Transform(ITransform matrix)
    {
      var style = (TextStyle)base.Transform(matrix);
      // Only the size is transformed; family, weight and the other format values stay as cloned.
      style.Format.FontSize = matrix.Transform(Format.FontSize);
      return style;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
      base.FillSerializableFields(fields);
      fields.ForType<TextStyle>().Add<TextFormat>(nameof(Format), r => r.Format, (r, v) => r.Format = v);
    }

    void Format_Changed(object sender, EventArgs e)
    {
      OnChanged();
    }

    public TextFormat Format
    {
      get { return _format; }
      set
      {
        if (!Notifier.SetProperty(ref _format, value, out var previous, nameof(Format)))
          return;

        if (previous != null)
          previous.Changed -= Format_Changed;

        if (value != null)
          value.Changed += Format_Changed;

        OnChanged();
        OnPropertyChanged(nameof(Format));
      }
    }

    /// <summary>
    /// The font size of <see cref="Format"/>.
    /// </summary>
    public float FontSize
    {
      get => Format.FontSize;
      set => Format.FontSize = value;
    }

    private TextFormat _format;
  }
}
