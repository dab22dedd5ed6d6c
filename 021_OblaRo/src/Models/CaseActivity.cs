/*
 * Holds one logged activity on a case: who performed it, when, what kind it was, and optional
 * details. FillSerializableFields registers each property with the data layer. AutoId is the
 * standard key field, and the activity code is stored as its int value. PrimaryKey reads and
 * writes AutoId, so key changes from either side go through the same setter logic.
 */
using OblaRo.Data;
using OblaRo.Logging;
using OblaRo.Settings;

namespace OblaRo.Models;

public class CaseActivity(IDataContext dataContext) : Record<CaseActivity>(dataContext)
{
    #region variables

    int _autoId;
    int _activityBy;
    DateTime _activityOn;
    CaseActivityType _activityCode;
    IActivityDetails? _details;
    #endregion

    #region serialization

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<CaseActivity>()
            .Add("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.Standard)
            .Add("ActivityBy", r => r.ActivityBy, (r, v) => r.ActivityBy = v)
            .Add("ActivityOn", r => r.ActivityOn, (r, v) => r.ActivityOn = v)
            .Add("ActivityCode", r => (int)r.ActivityCode, (r, v) => r.ActivityCode = (CaseActivityType)v)
            .Add("Details", r => r.Details, (r, v) => r.Details = v);
    }
    #endregion

    #region properties

    public int AutoId
    {
        get => _autoId;
        set
        {
            if (!Notifier.SetProperty(ref _autoId, value, out var oldValue))
                return;

            // Guard.IsTrue checks that the new or the old key is zero or negative. An unset key
            // can therefore take a real value (0 to 17), but one set key cannot be swapped for
            // another (17 to 18).
            Guard.IsTrue(value <= 0 || oldValue <= 0, "isOrWasUnset");

            OnPrimaryKeyChanged(value, oldValue);
            // PrimaryKey is reported as changed too, because it reads AutoId.
            OnPropertyChanged(nameof(PrimaryKey));
            OnPropertyChanged(nameof(AutoId));
        }
    }

    public int ActivityBy
    {
        get => _activityBy;
        set => Notifier.SetProperty(ref _activityBy, value);
    }

    public DateTime ActivityOn
    {
        get => _activityOn;
        set => Notifier.SetProperty(ref _activityOn, value);
    }

    public CaseActivityType ActivityCode
    {
        get => _activityCode;
        set => Notifier.SetProperty(ref _activityCode, value);
    }

    public IActivityDetails? Details
    {
        get => _details;
        set => Notifier.SetProperty(ref _details, value);
    }

    public override sealed int PrimaryKey
    {
        get => AutoId;
        set => AutoId = value;
    }
    #endregion

}
