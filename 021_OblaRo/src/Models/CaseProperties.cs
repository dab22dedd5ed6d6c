/*
 * Header record for a case: identity, full and brief names, creator, creation time and settings,
 * plus a Guid derived from the Id string. The constructor gives each new instance a fresh GUID
 * string as Id, the current local time and empty settings. Every setter except Guid's marks the
 * record dirty and raises a change notice, but only when the value actually changes. Guid is not a
 * serialized field; it is rebuilt whenever Id is set, including when Id is loaded.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Models;

public class CaseProperties : CasePropertiesBase<CaseProperties>
{
    #region variables

    string _id;
    string _name;
    string? _briefName;
    int _createdBy;
    DateTime _createdOn;
    CaseSettings _settings;
    Guid _guid;
    #endregion

    #region constructors

    public CaseProperties(IDataContext dataContext) : base(dataContext)
    {
        // Going through the Id property also fills Guid, since this string always parses as a
        // GUID.
        Id = Guid.NewGuid().ToString();
        CreatedOn = DateTime.Now;
        _settings = new();
    }
    #endregion

    #region methods

    public override string ToString() => this.ToDiagnostic(Name);
    #endregion

    #region serialization

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<CaseProperties>()
            .Add("Id", r => r.Id, (r, v) => r.Id = v)
            .Add("Name", r => r.Name, (r, v) => r.Name = v)
            .Add("BriefName", r => r.BriefName, (r, v) => r.BriefName = v)
            .Add("CreatedBy", r => r.CreatedBy, (r, v) => r.CreatedBy = v)
            .Add("CreatedOn", r => r.CreatedOn, (r, v) => r.CreatedOn = v)
            .Add("Settings", r => r.Settings, (r, v) => r.Settings = v);
    }
    #endregion

    #region properties

    public Guid Guid
    {
        get => _guid;
        set => Notifier.SetProperty(ref _guid, value);
    }

    public string Id
    {
        get => _id;
        set
        {
            if (!Notifier.SetProperty(ref _id, value, out var oldValue))
                return;

            // An Id that parses as a GUID becomes Guid. Any other non-empty Id gets a fresh random
            // Guid, so "case-7" yields a different Guid each time it is assigned. A null or empty
            // Id leaves Guid unchanged.
            if (!string.IsNullOrEmpty(value))
            {
                if (Guid.TryParse(value, out var guid))
                    Guid = guid;
                else
                    Guid = Guid.NewGuid();
            }
            SetDirty();
            OnPropertyChanged(nameof(Id));
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            if (!Notifier.SetProperty(ref _name, value, out var oldValue))
                return;

            SetDirty();
            OnPropertyChanged(nameof(Name));
        }
    }

    public string? BriefName
    {
        get => _briefName;
        set
        {
            if (!Notifier.SetProperty(ref _briefName, value, out var oldValue))
                return;

            SetDirty();
            OnPropertyChanged(nameof(BriefName));
        }
    }

    public int CreatedBy
    {
        get => _createdBy;
        set
        {
            if (!Notifier.SetProperty(ref _createdBy, value, out var oldValue))
                return;

            SetDirty();
            OnPropertyChanged(nameof(CreatedBy));
        }
    }

    public DateTime CreatedOn
    {
        get => _createdOn;
        set
        {
            if (!Notifier.SetProperty(ref _createdOn, value, out var oldValue))
                return;

            SetDirty();
            OnPropertyChanged(nameof(CreatedOn));
        }
    }

    public CaseSettings Settings
    {
        get => _settings;
        set
        {
            // A null value is replaced with a new empty CaseSettings, so Settings is never null
            // after an assignment.
            if (value == null)
                value = new();    // This should never happen

            if (!Notifier.SetProperty(ref _settings, value, out var oldValue))
                return;

            SetDirty();
            OnPropertyChanged(nameof(Settings));
        }
    }
    #endregion
}
