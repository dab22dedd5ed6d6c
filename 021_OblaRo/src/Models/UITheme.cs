/*
 * Holds a named application theme with three colours, storable through the serialization
 * framework. Equivalence and the serialized field list both cover the same five values:
 * identifier, display name and the background, foreground and accent colours.
 */
using OblaRo.Data;
using OblaRo.Drawing;

namespace OblaRo.Models;

/// <summary>
/// Represents an application theme.
/// </summary>
public class UITheme : SerializableObject<UITheme>
{

    public UITheme() : base( DataObjectType.None )
    {
    }

    /// <summary>
    /// The display name comes before the identifier here, while the serialized field list registers
    /// Id first; swapping the arguments would store each value under the other's field.
    /// </summary>
    public UITheme( string name, string id, Color background, Color foreground, Color accent ) : base( DataObjectType.None )
    {
        this.DisplayName = name;
        this.Id = id;
        this.BackgroundColor = background;
        this.ForegroundColor = foreground;
        this.AccentColor = accent;
    }

    /// <summary>
    /// Every value is compared exactly and the tolerance is not used, so two themes are equivalent
    /// only when all five values match.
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
        // These field names are the keys the values are stored under; renaming one stops earlier
        // stored themes from loading that value.
        fields.ForType<UITheme>()
            .Add<string>( "Id",
                          r => r.Id,
                          ( r, v ) => r.Id = v )
            .Add<string>( "DisplayName",
                          r => r.DisplayName,
                          ( r, v ) => r.DisplayName = v )
            .Add<Color>( "BackgroundColor",
                         r => r.BackgroundColor,
                         ( r, v ) => r.BackgroundColor = v )
            .Add<Color>( "ForegroundColor",
                         r => r.ForegroundColor,
                         ( r, v ) => r.ForegroundColor = v )
            .Add<Color>( "AccentColor",
                         r => r.AccentColor,
                         ( r, v ) => r.AccentColor = v );
    }

    /// <summary>
    /// Both strings start empty so a theme created without arguments never holds null text.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    public string Id { get; set; } = string.Empty;

    public Color BackgroundColor { get; set; }

    public Color ForegroundColor { get; set; }

    public Color AccentColor { get; set; }

}
