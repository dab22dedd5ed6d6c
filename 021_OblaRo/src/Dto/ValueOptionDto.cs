#region

using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using OblaRo.Extensions;

#endregion

namespace OblaRo.Dto;

/// <summary>
/// Value with an optional Name attribute.
/// </summary>
[Serializable]
public class ValueOptionDto<TValue> : DataTransferObject, IXmlSerializable
    where TValue : struct
{

    public ValueOptionDto()
    {

    }

    public ValueOptionDto(TValue val) : this(null, val)
    {

    }

    public ValueOptionDto(string name, TValue val)
    {
        Name = name;
        Value = Dto.Create(val);
    }

    public string Name { get; set; }

    public ValueDto<TValue> Value { get; set; }

    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // The attribute must be read before the value read moves the reader past the start tag.
        Name = reader.GetAttribute("Name");
        var name = reader.Name;
        var isDto = typeof(DataTransferObject).IsAssignableFrom(typeof(TValue));
        if (isDto)
        {
            reader.ReadStartElement();
        }
        if (reader.TryReadValue(out TValue val))
        {
            // If nothing is read, Value keeps its previous state, which is null on a new instance.
            Value = Dto.Create(val);
        }
        if (isDto)
        {
            reader.ReadEndElement();
            while (reader.NodeType == XmlNodeType.Whitespace)
            {
                reader.Read();
            }
            if (reader.Name == name)
            {
                reader.ReadEndElement();
            }
        }
    }

    public void WriteXml(XmlWriter writer)
    {
        // Blank or whitespace-only names are not written, so they read back as null.
        if (!string.IsNullOrWhiteSpace(Name))
        {
            writer.WriteAttributeString("Name", Name);
        }
        // A null Value writes no content.
        Value?.WriteXml(writer);
    }
}
