using System.Diagnostics.CodeAnalysis;

namespace OblaRo.IO;

/// <summary>
/// An XML file holding one serialized object.
/// </summary>
public class XmlFile : FileBase
{
    public XmlFile(string path, IFileManager fileManager) : base(path, fileManager)
    {
    }

    /// <summary>
    /// Reads the file as a <typeparamref name="T"/>. A missing or unreadable file gives false.
    /// </summary>
    public bool TryLoad<T>([NotNullWhen(true)] out T? value) where T : class
    {
        value = null;
        if (!Exists)
            return false;

        try
        {
            value = XmlUtil.Load<T>(Path);
        }
        catch (Exception e)
        {
            OnLoadError(e);
        }

        return value is not null;
    }

    /// <summary>
    /// Called when the file cannot be read; logs it unless overridden.
    /// </summary>
    protected virtual void OnLoadError(Exception ex)
    {
        Log.Warning($"Unable to read '{Path}'.", LogAspect.Other, ex.Message);
    }
}
