namespace OblaRo.Data;

/// <summary>
/// What a serialized object is, written with its data so the reader can pick the type to create
/// (see <see cref="DataObjectExtensions.GetDeserializingType"/>).
/// </summary>
public enum DataObjectType
{
    None = 0,
    Unknown,
    BaseDataObject,
    RealOnly,
    Reference,
    Record,
    Highlighter,
    Settings,
    SettingsBasedType,
    ActivityDetails,
    Brush,
    CanvasDrawing,
    Drawing,
    Effect,
    GraphicLayer,
    Layout,
    Shape,
    Stroke,
    Style,
    Viewport,
}
