using OblaRo.Data;
using OblaRo.Drawing;

namespace OblaRo.Models;

/// <summary>
/// Represents an application theme.
/// </summary>
public class UITheme : SerializableObject<UITheme>
{

    /// <summary>
    /// Leaves both strings empty and the colours at their default until the serializable fields
    /// fill them.
    /// </summary>
    public UITheme() : base( DataObjectType.None )
    {
    }

    public UITheme( string name, string id, Color background, Color foreground, Color accent ) : base( DataObjectType.None )
    {
        this.DisplayName = name;
        this.Id = id;
        this.BackgroundColor = background;
        this.ForegroundColor = foreground;
        this.AccentColor = accent;
    }

    /// <summary>
    /// Tolerance is ignored, so colours must match exactly. Two themes with the same Id but
    /// different display names are not equivalent.
    /// </summary>
    public override bool IsEquivalent( object? other, Tolerance tolerance )
    {
        return other is UITheme theme &&
               this.DisplayName == theme.DisplayName &&
               this.Id == theme.Id &&
               this.BackgroundColor == theme.BackgroundColor &&
               this.ForegroundColor == theme.ForegroundColor &&
               this.AccentColor == theme.AccentColor;
    }

    protected override void FillSerializableFields( IDataFields fields )
    {
        base.FillSerializableFields( fields );
        // Registers five fields. A theme property that is not listed here is neither read nor
        // written through these fields.
        fields.ForType<UITheme>()
            .Add<string>( "Id",
                          r => ( ( UITheme )r ).Id,
                          ( r, v ) => ( ( UITheme )r ).Id = v )
            .Add<string>( "DisplayName",
                          r => ( ( UITheme )r ).DisplayName,
                          ( r, v ) => ( ( UITheme )r ).DisplayName = v )
            .Add<Color>( "BackgroundColor",
                         r => ( ( UITheme )r ).BackgroundColor,
                         ( r, v ) => ( ( UITheme )r ).BackgroundColor = v )
            .Add<Color>( "ForegroundColor",
                         r => ( ( UITheme )r ).ForegroundColor,
                         ( r, v ) => ( ( UITheme )r ).ForegroundColor = v )
            .Add<Color>( "AccentColor",
                         r => ( ( UITheme )r ).AccentColor,
                         ( r, v ) => ( ( UITheme )r ).AccentColor = v );
    }

    public string DisplayName { get; set; } = string.Empty;

    public string Id { get; set; } = string.Empty;

    public Color BackgroundColor { get; set; }

    public Color ForegroundColor { get; set; }

    public Color AccentColor { get; set; }

}
