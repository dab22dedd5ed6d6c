/*
 * Observable database details for display. Setting Health recomputes a short text status and
 * raises change notifications for the derived IsOk value.
 */
namespace OblaRo.Data;


public class DatabaseInfo : ObservableObject
{
    private string _healthDescription = "Unknown";
    private DateTime? _createdDate;
    private DateTime? _modifiedDate;
    private DatabaseHealthInfo? _health;


    /// <summary>
    /// Maps health to text: no result gives "Unknown", a failed check gives "Problem", and anything
    /// else gives "OK"; a pending check reads as "Problem" because Pending sets isOk to false.
    /// </summary>
    private void OnHealthChanged()
    {
        var health = Health;

        if (health is null)
        {
            HealthDescription = "Unknown";
        }
        else
        {
            if (!health.IsOk)
            {
                HealthDescription = "Problem";
            }
            else
            {
                HealthDescription = "OK";
            }
        }
    }


    public DateTime? CreatedDate
    {
        get => _createdDate;
        set => Notifier.SetProperty(ref _createdDate, value);
    }

    public DateTime? ModifiedDate
    {
        get => _modifiedDate;
        set => Notifier.SetProperty(ref _modifiedDate, value);
    }

    public DatabaseHealthInfo? Health
    {
        get => _health;
        set
        {
            // When the value is unchanged, the method returns early and skips the description
            // update and notifications.
            if (!Notifier.SetProperty(ref _health, value))
                return;

            OnHealthChanged();
            // IsOk has no backing field, so its change must be raised by hand whenever Health
            // changes.
            OnPropertyChanged(nameof(IsOk));
            OnPropertyChanged(nameof(Health));
        }
    }

    /// <summary>
    /// Null when no health result has been set.
    /// </summary>
    public bool? IsOk => Health?.IsOk;

    public string HealthDescription
    {
        get => _healthDescription;
        private set => Notifier.SetProperty(ref _healthDescription, value);
    }
}
