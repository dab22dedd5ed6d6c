/*
 * Builds, caches and copies the data fields of one serializable type. Create keeps one provider
 * per type in a static dictionary, so the delegate of the first caller for a type defines the
 * fields for every later caller. The fields are built lazily on the first read of Fields.
 * GetSubType derives, from the class name, the sub-type name stored with an object.
 */
using System.Collections.Concurrent;
using OblaRo.Collections;

namespace OblaRo.Data;

/// <inheritdoc />
public class DataFieldProvider : IDataFieldProvider
{
    private static readonly ConcurrentDictionary<Type, IDataFieldProvider> _providers = new();
    private readonly Lazy<IReadOnlyArray<DataField>> _fields;

    public DataFieldProvider(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDelegate)
    {
        SerializingType = serializingType;
        SerializingSubType = GetSubType(type, serializingType);
        // The delegate runs on the first read of Fields, not here. ToReadOnly then sets each
        // field's Index to its position.
        _fields = new(() =>
        {
            var list = new DataFieldList();
            fillFieldsDelegate(list);
            return list.ToReadOnly();
        });
    }

    /// <summary>
    /// The provider of <paramref name="type"/>; the first caller's delegate builds the fields of all
    /// instances of the type.
    /// </summary>
    public static IDataFieldProvider Create(Type type, DataObjectType serializingType, Action<IDataFields> fillFieldsDelegate)
        => _providers.GetOrAdd(type, t => new DataFieldProvider(t, serializingType, fillFieldsDelegate));

    public DataObjectType SerializingType { get; }

    public string? SerializingSubType { get; }

    public IReadOnlyArray<DataField> Fields => _fields.Value;

    public void CopyValues(object source, object destination, bool deepCopy, bool doNotSetPrimaryKey = false)
    {
        if (ReferenceEquals(source, destination))
            return;

        foreach (var field in Fields)
        {
            // When set, the destination keeps its own primary key value.
            if (doNotSetPrimaryKey && field.IsPrimaryKey)
                continue;
            field.CopyValue(source, destination, deepCopy);
        }
    }

    /// <summary>
    /// The name that <see cref="DataObjectExtensions.GetDeserializingType"/> turns back into
    /// <paramref name="type"/>: the class name less the suffix its kind adds.
    /// </summary>
    public static string? GetSubType(Type type, DataObjectType serializingType)
    {
        var name = type.Name;
        // Generic type names carry a backtick and arity: "Foo`1" is cut to "Foo".
        var tick = name.IndexOf('`');
        if (tick > 0)
            name = name[..tick];

        // For example, Brush with "SolidBrush" gives "Solid", and Drawing with "ArrowAnnotation"
        // keeps the full name. Record and Shape keep the name, and kinds not listed give null.
        string? suffix = serializingType switch
        {
            DataObjectType.ActivityDetails => "ActivityDetails",
            DataObjectType.Brush => "Brush",
            DataObjectType.Drawing or DataObjectType.CanvasDrawing => name.EndsWith("Annotation") ? string.Empty : "Drawing",
            DataObjectType.Effect => "Effect",
            DataObjectType.Layout => "Layout",
            DataObjectType.Settings => "Settings",
            DataObjectType.Style => "Style",
            DataObjectType.Record or DataObjectType.Shape => string.Empty,
            _ => null,
        };

        if (suffix is null)
            return null;

        // A class named exactly like its suffix, such as "Brush", gives an empty string.
        return suffix.Length > 0 && name.EndsWith(suffix) ? name[..^suffix.Length] : name;
    }
}
