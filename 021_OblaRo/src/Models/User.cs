using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Represents a user of the system.
/// </summary>
public class User : Record<User>
{

    #region Public Constructors

    /// <summary>
    /// Initializes an instance of the User class with the specified data context.
    /// </summary>
    /// <param name="dataContext">The data context of the user.</param>
    public User( IDataContext dataContext ) : base( dataContext )
    {
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the display name of the user, including machine name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This property returns <see cref="Name"/>, and — if machine name is not <see langword="null"/>
    /// or empty — the machine name too.
    /// </para>
    /// <para>
    /// The machine name also includes the user domain if one is assigned.
    /// </para>
    /// </remarks>
    public string DisplayName
    {
        get
        {
            // If Name is null and Machine is empty, the result is empty. With Name "admin" and
            // Machine "WS01" it is "admin (WS01)". A null Name with a machine gives " (WS01)".
            string result = this.Name;
            if ( !string.IsNullOrEmpty( this.Machine ) )
            {
                result += " (" + this.Machine + ")";
            }

            return result ?? string.Empty;
        }
    }

    #endregion

    protected override void FillSerializableFields( IDataFields fields )
    {
        base.FillSerializableFields( fields );
        // AutoId is registered as the primary key field, matching PrimaryKey below.
        fields.ForType<User>()
            .Add<int>( "AutoId",
                       r => r.AutoId,
                       ( r, v ) => r.AutoId = v,
                       DataKeyField.Primary )
            .Add<string?>( "Name",
                           r => r.Name,
                           ( r, v ) => r.Name = v )
            .Add<string?>( "Machine",
                           r => r.Machine,
                           ( r, v ) => r.Machine = v )
            .Add<DateTime?>( "LastTime",
                             r => r.LastTime,
                             ( r, v ) => r.LastTime = v );
    }

    //-------------------------------------------------------------------------
    // Database key fields
    //-------------------------------------------------------------------------

    public override int PrimaryKey
    {
        // Reads and writes AutoId directly, so setting PrimaryKey also marks the record dirty and
        // raises the same change notification when the value differs.
        get => this.AutoId;
        set => this.AutoId = value;
    }

    //-------------------------------------------------------------------------
    // Database fields
    //-------------------------------------------------------------------------

    private int _autoId;

    private string? _name;
    private string? _machine;
    /// <summary>
    /// All fields start null, and DisplayName copes with a null Name.
    /// </summary>
    private DateTime? _lastTime;

    #region User Details

    /// <summary>
    /// Gets the unique integer identifier for the user.
    /// </summary>
    public int AutoId
    {
        get => this._autoId;
        set
        {
            int oldValue = default;
            // SetDirty and the change notification run only when SetProperty reports a new value,
            // so assigning the current value leaves the record clean.
            if ( this.Notifier.SetProperty( ref this._autoId, value, out oldValue) )
            {
                this.SetDirty();
                this.OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets the name of the user.
    /// </summary>
    public string? Name
    {
        get => this._name;
        set
        {
            string? oldValue = default;
            if ( this.Notifier.SetProperty( ref this._name, value, out oldValue) )
            {
                this.SetDirty();
                this.OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets the name of the machine last logged onto by the user (including domain).
    /// </summary>
    public string? Machine
    {
        get => this._machine;
        set
        {
            string? oldValue = default;
            if ( this.Notifier.SetProperty( ref this._machine, value, out oldValue) )
            {
                this.SetDirty();
                this.OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets the date and time at when the user was last logged onto the system.
    /// </summary>
    public DateTime? LastTime
    {
        get => this._lastTime;
        set
        {
            DateTime? oldValue = default;
            // Same rule as AutoId: assigning an unchanged value neither dirties the record nor
            // sends a notification.
            if ( this.Notifier.SetProperty( ref this._lastTime, value, out oldValue) )
            {
                this.SetDirty();
                this.OnPropertyChanged();
            }
        }
    }
    #endregion

}
