/*
 * Persists a theme accent as a theme id attribute plus a wrapped color, and rebuilds it only when
 * both are present.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Themes;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto.Settings;

public class ThemeAccentDto
{
	public ThemeAccentDto() { }

	public ThemeAccentDto(ThemeAccent accent)
	{
		Theme = accent.ThemeId;
		Color = Create(accent.Color);
	}

	public bool TryCreate(out ThemeAccent accent)
	{
		// A blank theme id fails before the color is checked; on failure, accent is set to
		// default.
		if (!string.IsNullOrWhiteSpace(Theme)
			&& Color.TryGetValue(out var color)) {
			accent = new ThemeAccent(Theme!, color);
			return true;
		}
		accent = default;
		return false;
	}

	[XmlAttribute]
	public string? Theme { get; set; }
	public ValueDto<Color> Color { get; set; }
}
