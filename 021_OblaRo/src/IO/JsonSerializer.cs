/*
 * Converts DataValue trees to and from JSON with System.Text.Json, recursing through objects and
 * arrays. An object's type is stored as an "@Type" property holding the type name, plus "." and
 * the subtype when a subtype is present. All numbers are written and read as doubles. Empty values
 * and anything unrecognised become JSON null, and null reads back as DataValue.Empty.
 */
namespace OblaRo.IO;

using OblaRo.Data;
using System.IO;
using System.Text.Json;

public class JsonSerializer : Serializer
{
  public override void Serialize(DataValue source, Stream destination)
  {
    // Disposing the writer at the end of the method flushes the buffered output into destination.
    using var writer = new Utf8JsonWriter(destination);
    Write(source, writer);
  }

  public override DataValue Deserialize(Stream source)
  {
    ArgumentNullException.ThrowIfNull(source);

    using var doc = JsonDocument.Parse(source);
    return Read(doc.RootElement);
  }

  public override DataValue Deserialize(string source)
  {
    ArgumentNullException.ThrowIfNull(source);

    using var doc = JsonDocument.Parse(source);
    return Read(doc.RootElement);
  }

  /// <summary>
  /// Each case also needs its TryGet call to succeed. A value whose Type says String but whose
  /// TryGetString fails falls to default and is written as null.
  /// </summary>
  private static void Write(DataValue value, Utf8JsonWriter writer)
  {
    if (value.IsEmpty)
    {
      writer.WriteNullValue();
      return;
    }

    switch (value.Type)
    {
      case DataValueType.String when value.TryGetString(out string s):
        writer.WriteStringValue(s);
        break;

      case DataValueType.Boolean when value.TryGetBoolean(out bool b):
        writer.WriteBooleanValue(b);
        break;

      case DataValueType.Number when value.TryGetDouble(out double d):
        writer.WriteNumberValue(d);
        break;

      case DataValueType.Object when value.TryGetObject(out IDataObject dataObj):
        writer.WriteStartObject();

        // Objects of type None get no "@Type" property, so they read back with a default Type and
        // no SubType.
        if (dataObj.Type != DataObjectType.None)
        {
          string typeTag = dataObj.Type.ToString();

          if (!string.IsNullOrWhiteSpace(dataObj.SubType))
            typeTag += "." + dataObj.SubType;

          writer.WriteString("@Type", typeTag);
        }

        foreach (var prop in dataObj.Values)
        {
          writer.WritePropertyName(prop.Key);
          Write(prop.Value, writer);
        }

        writer.WriteEndObject();
        break;

      case DataValueType.Array when value.TryGetArray(out DataValue[] arr):
        writer.WriteStartArray();

        foreach (var item in arr)
          Write(item, writer);

        writer.WriteEndArray();
        break;

      default:
        writer.WriteNullValue();
        break;
    }
  }

  private static DataValue Read(JsonElement el)
  {
    switch (el.ValueKind)
    {
      case JsonValueKind.Object:
        var obj = new DataObject();

        foreach (var prop in el.EnumerateObject())
        {
          if (prop.Name == "@Type")
          {
            string tag = prop.Value.GetString();
            string subType = null;

            // Splits at the first dot only: "A.B.C" gives type "A" and subtype "B.C". A dot at
            // index 0 is not treated as a separator. If the type name doesn't parse, Type and
            // SubType stay unset.
            int dotIndex = tag.IndexOf('.');
            if (dotIndex > 0)
            {
              subType = tag.Substring(dotIndex + 1);
              tag = tag.Substring(0, dotIndex);
            }

            if (Enum.TryParse(tag, out DataObjectType objType))
            {
              obj.Type = objType;
              obj.SubType = subType;
            }
          }
          else
          {
            obj.Set(prop.Name, Read(prop.Value));
          }
        }

        return new DataValue(obj);
      case JsonValueKind.Array:
        var list = new List<DataValue>();

        foreach (var item in el.EnumerateArray())
          list.Add(Read(item));

        return new DataValue(list.ToArray());
      case JsonValueKind.String:
        return new DataValue(el.GetString());
      case JsonValueKind.Number:
        // Every number becomes a double, so integers beyond 2^53 lose exactness.
        return new DataValue(el.GetDouble());
      case JsonValueKind.True: return new DataValue(true);
      case JsonValueKind.False: return new DataValue(false);
      // Null and undefined both become Empty, which Write turns back into null.
      case JsonValueKind.Undefined:
      case JsonValueKind.Null:
      default:
        return DataValue.Empty;
    }
  }
}
