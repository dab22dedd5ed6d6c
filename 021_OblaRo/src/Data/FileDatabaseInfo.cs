/*
 * Adds a file path and size to the database details, deriving the display file name from the path.
 */
using Humanizer.Bytes;

namespace OblaRo.Data;


public class FileDatabaseInfo : DatabaseInfo
{
    private string? _path;
    private string? _filename;
    private ByteSize _size;

    public string? Path
    {
        get => _path;
        set
        {
            // Filename is recomputed only when Path actually changes.
            if (!Notifier.SetProperty(ref _path, value))
                return;

            // Blank or whitespace paths clear Filename; otherwise only the last path segment is
            // kept, so "C:\cases\oc_dbase.sqlite" gives "oc_dbase.sqlite".
            if (!string.IsNullOrWhiteSpace(value))
                Filename = System.IO.Path.GetFileName(value);
            else
                Filename = null;

            OnPropertyChanged();
        }
    }

    public string? Filename
    {
        get => _filename;
        private set => Notifier.SetProperty(ref _filename, value);
    }

    public ByteSize Size
    {
        get => _size;
        set => Notifier.SetProperty(ref _size, value);
    }
}
