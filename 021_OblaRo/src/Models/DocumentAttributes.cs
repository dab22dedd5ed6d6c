using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// An observable class containing attributes for a document record: the size and page count of its file
/// when it was registered, kept to tell later whether the file has changed.
/// </summary>
public class DocumentAttributes : MediaAttributes<DocumentAttributes>
{
    private int _filePageCount;
    private long _fileSize;

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<DocumentAttributes>()
            .Add(nameof(FilePageCount),
                r => r.FilePageCount,
                (r, v) => r.FilePageCount = v)
            .Add(nameof(FileSize),
                r => r.FileSize,
                (r, v) => r.FileSize = v);
    }

    public int FilePageCount
    {
        get => _filePageCount;
        set => Notifier.SetProperty(ref _filePageCount, value);
    }

    public long FileSize
    {
        get => _fileSize;
        set => Notifier.SetProperty(ref _fileSize, value);
    }
}
