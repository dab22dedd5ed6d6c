using OblaRo.Data;

namespace OblaRo.Models;

public abstract class CasePropertiesBase<TSelf> : Record<TSelf>
    where TSelf : CasePropertiesBase<TSelf>
{
    #region variables

    int _autoId;
    string _version;
    #endregion

    #region constructors

    protected CasePropertiesBase(IDataContext dataContext) : base(dataContext)
    {
        // Writing the field directly skips the change notification during construction.
        _autoId = Record.GetNextPhantomPrimaryKey();
        Version = "1.0.0.0";
    }
    #endregion

    #region serialization

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<CasePropertiesBase<TSelf>>()
            .Add("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.Standard)
            .Add("Version", r => r.Version, (r, v) => r.Version = v);
    }
    #endregion

    #region properties

    public int AutoId
    {
        get => _autoId;
        set => Notifier.SetProperty(ref _autoId, value);
    }

    public string Version
    {
        get => _version;
        set => Notifier.SetProperty(ref _version, value);
    }

    public sealed override int PrimaryKey
    {
        get => AutoId;
        set
        {
            AutoId = value;
            OnPropertyChanged(nameof(PrimaryKey));
        }
    }
    #endregion
}
