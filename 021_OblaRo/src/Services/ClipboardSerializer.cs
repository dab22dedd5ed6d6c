/*
 * Registers the JSON serializer as the one shared clipboard serializer instance.
 */
namespace OblaRo.Services
{
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IClipboardSerializer))]
    public class ClipboardSerializer : IO.JsonSerializer, IClipboardSerializer { }
}
