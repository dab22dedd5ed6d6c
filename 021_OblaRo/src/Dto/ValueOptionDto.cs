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

    /// <summary>
    /// Makes the option this DTO holds; false when it holds no value. An option saved without a
    /// name gets the name the value gives it.
    /// </summary>
    public bool TryCreate(out Option<TValue> option, Action<TValue> isSelectedSetter = null, Func<TValue, bool> isSelectedGetter = null)
    {
        option = null;
        if (!Value.TryGetValue(out var value))
            return false;
        option = Name is null
            ? new Option<TValue>(value, isSelectedSetter, isSelectedGetter)
            : new Option<TValue>(Name, value, isSelectedSetter, isSelectedGetter);
        return true;
    }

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

/// <summary>
/// Creator of <see cref="ValueOptionDto{TValue}"/> arrays without explicit generic arguments.
/// </summary>
public static class ValueOptionDto
{
    /// <summary>
    /// One DTO for each option, defaults included, each with its name; an empty array for null.
    /// </summary>
    public static ValueOptionDto<TValue>[] CreateEach<TValue>(Options<TValue> options)
        where TValue : struct
    {
        return options?.GetOptions().SelectToArray(o => new ValueOptionDto<TValue>(o.Name, o.Value)) ??
            Array.Empty<ValueOptionDto<TValue>>();
    }

    /// <summary>
    /// Makes the options the DTOs hold, in order, skipping those without a value; false, with an
    /// empty result, when none is made.
    /// </summary>
    public static bool TryCreateEach<TValue>(
        ValueOptionDto<TValue>[] options,
        out IReadOnlyArray<Option<TValue>> instances,
        Action<TValue> isSelectedSetter = null,
        Func<TValue, bool> isSelectedGetter = null)
        where TValue : struct
    {
        var created = new List<Option<TValue>>();
        foreach (var o in options ?? [])
        {
            if (o.TryCreate(out var option, isSelectedSetter, isSelectedGetter))
                created.Add(option);
        }

        instances = created.Count > 0 ? created.AsReadOnlyArray() : ReadOnlyArray<Option<TValue>>.Empty;
        return created.Count > 0;
    }
}
