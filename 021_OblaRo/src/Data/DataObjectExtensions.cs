/*
 * Moves values between ISerializable objects and two stored forms: a name-keyed IDataObject, and a
 * DataValue array ordered by each field's Index. Every direction walks the object's DataFields.
 * Rebuilding runs through TryCreateInstanceAs, which uses GetDeserializingType to turn the Type
 * and SubType tags into a concrete class, creates it, then copies the stored values in. Record
 * classes are built with the static DataContext, so it must be set before any record can be
 * rebuilt.
 */
using System;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Data;

public static class DataObjectExtensions
{
    /// <summary>
    /// Shared by every rebuild of an IRecord type; while it is null, such rebuilds return false.
    /// </summary>
    public static IDataContext DataContext { get; set; }

    public static DataValue ToDataValue(this IDataObject data)
    {
        return new DataValue(data);
    }

    public static DataValue ToDataValue(this IEnumerable<ISerializable> source)
    {
        if (!DataValue.TryCreate(source, out var value))
        {
            // A conversion failure surfaces as a plain Exception rather than as a false result.
            throw new Exception("Failed to create data value.");
        }

        return value;
    }

    public static IDataObject ToDataObject(this ISerializable s)
    {
        ArgumentNullException.ThrowIfNull(s, nameof(s));

        var data = new DataObject
        {
            Type = s.Type,
            SubType = s.SubType
        };

        s.CopyTo(data);

        return data;
    }
    
    public static DataValue[] ToDataValues(this ISerializable s)
    {
        var fields = s.DataFields;
        // Sized to the field count so that CopyTo's length check passes; slots whose value
        // TryCreate rejects keep the array's default.
        var data = new DataValue[fields.Count];

        s.CopyTo(data);

        return data;
    }

    public static bool TryCreateInstance(this IDataObject data, out object value)
    {
        var type = data?.GetDeserializingType();
        // A null data object or an untagged one gives a null type, and TryCreateInstanceAs then
        // returns false.
        return data.TryCreateInstanceAs(type, out value);
    }

    public static bool TryCreateInstance<T>(this IDataObject data, out T value)
        where T : class, ISerializable
    {
        var type = data?.GetDeserializingType(typeof(T));
        // T serves as the fallback type for untagged data, and the built object must still be a T
        // for this to succeed.
        if (type is not null && data.TryCreateInstanceAs(type, out var o))
        {
            if (o is T t)
            {
                value = t;
                return true;
            }
        }

        value = null;
        return false;
    }

    public static bool TryCreateInstanceAs(this IDataObject data, Type type, out object value)
    {
        try
        {
            if(data is null || type is null)
            {
                value = null;
                return false;
            }


            var deserializingType = data.GetDeserializingType(type);
            // The tagged type wins only when it derives from the requested one. For example,
            // asking for Shape with data tagged as a class derived from Shape builds that class,
            // while a tag naming an unrelated class is ignored.
            if (deserializingType != type &&
                deserializingType is not null &&
                type.IsAssignableFrom(deserializingType))
            {
                type = deserializingType;
            }

            ISerializable o;
            if (typeof(IRecord).IsAssignableFrom(type))
            {
                var context = DataContext;
                if (context is null)
                {
                    value = null;
                    return false;
                }

                // Records need a constructor taking the data context; other types need a
                // parameterless one. A missing constructor, a failed cast or a throwing copy all
                // end in the catch below with a false result.
                o = (ISerializable)Activator.CreateInstance(type, context);
            }
            else
            {
                o = (ISerializable)Activator.CreateInstance(type);
            }

            data?.CopyTo(o);
            
            value = o;
            return true;
        }
        catch (Exception)
        {
            value = null;
            return false;
        }
    }

    public static void CopyTo(this IDataObject source, ISerializable destination)
    {
        // Only fields present in the source and convertible to the field's type are written; the
        // rest keep their current values.
        foreach (DataField field in destination.DataFields)
        {
            if (source.TryGet(field.Type, field.Name, out var value))
            {
                field.SetValue(destination, value);
            }
        }
    }

    public static void CopyTo(this DataValue[] source, ISerializable destination)
    {
        var fields = destination.DataFields;
        // A null array also fails this check, because comparing a count with a null length is
        // never equal.
        if (fields.Count != source?.Length)
        {
            throw new ArgumentException("Value counts do not match.");
        }

        foreach (DataField field in fields)
        {
            // Values are matched to fields by position, so the array must follow the field order
            // used by the opposite CopyTo that filled it.
            if (source[field.Index].TryCreateInstanceAs(field.Type, out var value))
            {
                field.SetValue(destination, value);
            }
        }
    }

    public static void CopyTo(this ISerializable source, IDataObject destination)
    {
        foreach (DataField field in source.DataFields)
        {
            // Fields whose value DataValue.TryCreate rejects are skipped, which leaves any earlier
            // entry of that name in the destination.
            if (DataValue.TryCreate(field.GetValue(source), out var dv))
            {
                destination.Set(field.Name, dv);
            }
        }
    }

    public static void CopyTo(this ISerializable source, DataValue[] destination)
    {
        var fields = source.DataFields;
        if (fields.Count != destination?.Length)
        {
            throw new ArgumentException("Value counts do not match.");
        }

        foreach (DataField field in fields)
        {
            if (DataValue.TryCreate(field.GetValue(source), out var dv))
            {
                destination[field.Index] = dv;
            }
        }
    }

    public static Type GetDeserializingType(this IDataObject source, Type knownType = null)
    {
        // Most kinds build a class name from a base type's namespace, the SubType and a kind
        // suffix; for example, Brush with SubType "Solid" looks up SolidBrush in Brush's
        // namespace. Without an assembly name, Type.GetType searches only the calling assembly and
        // the core library and returns null when nothing matches. A null result makes
        // TryCreateInstanceAs keep the requested type.
        switch (source?.Type)
        {
            case null:
            case DataObjectType.Unknown:
                break;

            case DataObjectType.ActivityDetails:
                return Type.GetType($"{typeof(IActivityDetails).Namespace}.{source.SubType}ActivityDetails");

            case DataObjectType.Brush:
                return Type.GetType($"{typeof(Brush).Namespace}.{source.SubType}Brush");

            case DataObjectType.Drawing:
                    // A SubType ending in Annotation already names an annotation class in full, so
                    // no suffix is added; any other SubType gets Drawing appended in
                    // CanvasDrawing's namespace.
                    if(source.SubType?.EndsWith("Annotation") ?? false)
                    {
                        return Type.GetType($"{typeof(Annotation).Namespace}.{source.SubType}");
                    }
                    return Type.GetType($"{typeof(CanvasDrawing).Namespace}.{source.SubType}Drawing");

            case DataObjectType.Effect:
                return Type.GetType($"{typeof(Effect).Namespace}.{source.SubType}Effect");

            case DataObjectType.Highlighter:
                return typeof(Highlighter);

            case DataObjectType.Layout:
                return Type.GetType($"{typeof(Drawing.Layout).Namespace}.{source.SubType}Layout");

            case DataObjectType.Record:
                return Type.GetType($"{typeof(Record).Namespace}.{source.SubType}");

            case DataObjectType.Settings:
                return Type.GetType($"{typeof(AppSettings).Namespace}.{source.SubType}Settings");

            case DataObjectType.Shape:
                return Type.GetType($"{typeof(Shape).Namespace}.{source.SubType}");

            case DataObjectType.Stroke:
                return typeof(Stroke);

            case DataObjectType.Style:
                return Type.GetType($"{typeof(Style).Namespace}.{source.SubType}Style");

            case DataObjectType.Viewport:
                return typeof(Viewport);

            // None (an untagged object) and the kinds that name no class of their own (RealOnly, ...).
            default:
                break;
        }

        // A null source, Unknown and the above are read as the known type (null when none is given).
        return knownType;
    }
}
