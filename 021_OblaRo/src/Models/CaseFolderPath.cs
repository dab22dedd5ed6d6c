/*
 * A serializable value that ties a path to a CaseFolder, with a flag saying whether the path is
 * relative. The three properties are registered for serialization and raise change notifications
 * through Notifier. IsEquivalent compares them field by field and does not use its tolerance
 * argument.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class CaseFolderPath : SerializableObject<CaseFolderPath>
{
    #region variables

    CaseFolder _folder;
    string? _path;
    bool _isRelative;
    #endregion

    #region constructors

    public CaseFolderPath() : base(default(DataObjectType))
    {
    }
    #endregion

    #region serialization

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not CaseFolderPath cfp)
            return false;

        if (cfp.Folder != Folder)
            return false;

        // Paths are compared ignoring letter case, so "Docs\A" and "docs\a" are equivalent. Two
        // null paths also match.
        if (!string.Equals(cfp.Path, Path, StringComparison.OrdinalIgnoreCase))
            return false;

        if (cfp.IsRelative != IsRelative)
            return false;

        return true;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<CaseFolderPath>()
            .Add("Folder", r => r.Folder, (r, v) => r.Folder = v)
            .Add("Path",   r => r.Path,   (r, v) => r.Path = v)
            .Add("IsRelative", r => r.IsRelative, (r, v) => r.IsRelative = v);
    }
    #endregion

    #region properties

    public CaseFolder Folder
    {
        get => _folder;
        set => Notifier.SetProperty(ref _folder, value);
    }

    public string? Path
    {
        get => _path;
        set => Notifier.SetProperty(ref _path, value);
    }

    public bool IsRelative
    {
        get => _isRelative;
        set => Notifier.SetProperty(ref _isRelative, value);
    }
    #endregion
}
