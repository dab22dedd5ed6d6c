/*
 * Stores a highlighter as four XML attributes, turning Color and Group into text and parsing them
 * back in CopyTo.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

public class HighlighterSettingsDto : CreateableDto<HighlighterSettings>
{
	public HighlighterSettingsDto ()
	{
	}

	public HighlighterSettingsDto (HighlighterSettings source)
	{
		Id = source.Id;
		Description = source.Description;
		Color = source.Color.ToString ();
		Group = source.Group.ToString ();
	}

	/// <summary>
	/// Id and Description are always overwritten, even with null; a Color or Group string that
	/// fails to parse, such as an unknown group name, leaves the destination's value unchanged.
	/// </summary>
	public override void CopyTo (HighlighterSettings destination, bool deepCopy = false)
	{
		destination.Id = Id;
		destination.Description = Description;

		if (OblaRo.Drawing.Color.TryParse (Color, out var color))
			destination.Color = color;

		if (Enum.TryParse<HighlighterGroup> (Group, out var group))
			destination.Group = group;
	}

	[XmlAttribute]
	public int Id { get; set; }

	[XmlAttribute]
	public string Description { get; set; }

	[XmlAttribute]
	public string Color { get; set; }

	[XmlAttribute]
	public string Group { get; set; }
}
