/*
 * Wraps a string so XML serialization can tell a missing value from a present one. HasValue comes
 * from the constructor used or from ReadXml, and WriteXml writes nothing when it is false.
 * Equality treats a missing DTO the same as a null reference and compares plain strings after
 * wrapping them. The extension methods unwrap a single DTO or an array and turn the escaped text
 * \t back into a tab.
 */
#region

using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;

#endregion

namespace OblaRo.Dto;

public class StringDto : IXmlSerializable
{
    private string _value;

    public StringDto()
    {
        HasValue = false;
    }

    public StringDto(string value)
    {
        _value = value;
        HasValue = true;
    }

    /// <summary>A string given where a DTO is kept is kept as present (null stays missing).</summary>
    public static implicit operator StringDto(string value) => value is null ? null : new(value);

    public bool IsNull => !HasValue;

    public bool HasValue { get; private set; }

    public string Value
    {
        get
        {
            if (!HasValue)
            {
                // Reading a missing value throws; callers check HasValue first or use TryGetValue.
                Guard.Throw(new InvalidOperationException());
            }
            return _value;
        }
    }

    public static bool operator ==(string x, StringDto y) => Equals(Dto.Create(x, false), y);

    public static bool operator !=(string x, StringDto y) => !Equals(Dto.Create(x, false), y);

    public static bool operator ==(StringDto x, string y) => Equals(x, Dto.Create(y, false));

    public static bool operator !=(StringDto x, string y) => !Equals(x, Dto.Create(y, false));

    public override bool Equals(object other) => Equals(other as StringDto ?? Dto.Create(other as string, false), this);

    public override int GetHashCode()
    {
        // Missing values hash to 0, agreeing with Equals, which counts all missing values equal.
        return HasValue ? _value.GetHashCode() : 0;
    }

    public override string ToString()
    {
        // A missing value prints as empty text, the same as a present empty string.
        return HasValue ? _value.ToString() : string.Empty;
    }

    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        HasValue = reader.TryRead(out _value);
    }

    public void WriteXml(XmlWriter writer)
    {
        if (HasValue)
        {
            writer.Write(Value);
        }
    }

    public static string Escape(string v)
    {
        // Only a lone tab is replaced, by the two characters \t; TryGetValue undoes it.
        return v == "\t" ? @"\t" : v;
    }

    public static bool Equals(StringDto x, StringDto y)
    {
        // Missing is folded into null so a missing DTO and a null reference compare equal.
        if (x?.HasValue == false)
        {
            x = null;
        }

        if (y?.HasValue == false)
        {
            y = null;
        }

        if (x is null && y is null)
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        return x.Value == y.Value;
    }
}

public static class StringDtoExtensions
{
    public static bool TryGetValue(this StringDto dto, out string value)
    {
        if (dto == null || !dto.HasValue)
        {
            value = string.Empty;
            return false;
        }
        value = dto.Value;
        // Case is ignored, so \T also becomes a tab.
        if (value.Equals(@"\t", StringComparison.OrdinalIgnoreCase))
        {
            value = "\t";
        }
        return true;
    }

    public static bool TryGetValues(this StringDto[] items, out IReadOnlyArray<string> values)
    {
        values = ReadOnlyArray<string>.Empty;
        if (items is null)
        {
            return false;
        }
        // An empty array succeeds with no values, while null fails.
        if (items.Length == 0)
        {
            return true;
        }
        var temp = new List<string>(items.Length);
        foreach (var item in items)
        {
            if (item.TryGetValue(out var value))
            {
                temp.Add(value);
            }
        }
        values = temp.AsReadOnlyArray();
        // Items that are null or missing are skipped; if all are, the result is empty and false.
        return values.Count > 0;
    }
}
