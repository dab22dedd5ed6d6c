using System.Collections.Generic;
using System.Xml.Serialization;
using OblaRo.Presentation.Stamps;

namespace OblaRo.Dto.Settings;

[XmlType("Stamp")]
public class StampDefinitionDto
{
	public StampDefinitionDto() { }

	/// <summary>
	/// A built-in writes only BuiltIn; every other property stays at its default.
	/// </summary>
	public StampDefinitionDto(StampDefinition source)
	{
		// Built-ins ride along as an `Id` reference; their geometry is ours to
		// rebuild, so nothing else about them is written.
		if (source.IsBuiltIn) { BuiltIn = source.Id; return; }

		Id = source.Id;
		Name = source.Name;
		// Width and height come from the path's bounds and are needed on load, where a size of
		// zero or less rejects the row.
		Width = ((OblaRo.Graphics.Geometry)source.Path).Bounds.Width;
		Height = ((OblaRo.Graphics.Geometry)source.Path).Bounds.Height;
		Data = source.Path.Data;

		// A plain drawn stamp has neither source, so both Svg and Text stay null.
		switch (source.Source) {
			case StampSource.Svg svg: Svg = svg.Markup; break;
			case StampSource.Text text: Text = new TextStampDto(text.Request); break;
		}
	}

	/// <summary>
	/// Resolves this row back to a stamp. A built-in resolves from its reference, so
	/// its geometry can't drift; anything else needs its id, its data and a real size.
	/// </summary>
	public StampDefinition? TryCreate()
	{
		if (!string.IsNullOrWhiteSpace(BuiltIn))
			return BuiltInStamps.Find(BuiltIn);

		if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Data) || Width <= 0 || Height <= 0)
			return null;

		var path = new OblaRo.Graphics.Geometry.Path(Data, new Spatial.Extent(0, 0, Width, Height));

		StampSource? source = null;

		// Text wins over Svg when both are present; a TextStamp with no text falls through to Svg.
		if (Text is { } text && text.ToRequest() is { } request)
			source = new StampSource.Text(request);
		else if (Svg is not null)
			source = new StampSource.Svg(Svg);

		// An empty or blank name falls back to the id.
		return StampDefinition.Custom(string.IsNullOrWhiteSpace(Name) ? Id : Name!, path, Id, source);
	}

	/// <summary>Set only for built-ins, whose geometry we recreate on load.</summary>
	[XmlAttribute] public string? BuiltIn { get; set; }

	/// <summary>
	/// The size is written on every custom and left out for built-ins, which
	/// carry only their reference.
	/// </summary>
	public bool ShouldSerializeWidth() => BuiltIn is null;
	/// <summary>
	/// XmlSerializer calls ShouldSerialize methods by naming convention to decide whether to write
	/// the property.
	/// </summary>
	public bool ShouldSerializeHeight() => BuiltIn is null;
	[XmlAttribute] public string? Id { get; set; }
	[XmlAttribute] public string? Name { get; set; }
	[XmlAttribute] public float Width { get; set; }
	[XmlAttribute] public float Height { get; set; }
	public string? Data { get; set; }
	[XmlElement("Svg")] public string? Svg { get; set; }
	[XmlElement("TextStamp")] public TextStampDto? Text { get; set; }
}

[XmlType("TextStamp")]
public class TextStampDto
{
	public TextStampDto() { }

	public TextStampDto(TextStampRequest request)
	{
		Text = request.Text;
		FontFamily = request.FontFamily;
		IsBold = request.IsBold;
		IsItalic = request.IsItalic;
		Border = request.Border.ToString();
	}

	/// <summary>Null when there's no text to lay out, so the stamp can't be rebuilt.</summary>
	public TextStampRequest? ToRequest()
	{
		if (Text is null) return null;

		// An unknown, empty or missing border reads as None instead of failing the stamp.
		var border = System.Enum.TryParse<TextStampBorder>(Border, ignoreCase: true, out var parsed) ? parsed : TextStampBorder.None;
		return new TextStampRequest(Text, FontFamily, IsBold, IsItalic, border);
	}

	[XmlAttribute] public string? Text { get; set; }
	[XmlAttribute] public string? FontFamily { get; set; }
	[XmlAttribute] public bool IsBold { get; set; }
	[XmlAttribute] public bool IsItalic { get; set; }
	[XmlAttribute] public string? Border { get; set; }
}

public static class StampDefinitionDtoExtensions
{
	/// <summary>The rows that resolved, skipping the ones that didn't.</summary>
	public static bool TryCreateEach(this StampDefinitionDto[]? rows, out List<StampDefinition> stamps)
	{
		stamps = new List<StampDefinition>();
		if (rows is null) return false;

		foreach (var row in rows)
			if (row.TryCreate() is { } stamp) stamps.Add(stamp);
		return true;
	}
}
