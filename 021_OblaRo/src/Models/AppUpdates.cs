using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Represents a collection of application updates.
/// </summary>
public class AppUpdates : SerializableObject<AppUpdates>
{
    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        // Registers the inherited fields before the release list.
        base.FillSerializableFields(fields);

        // Registered with a getter only, so the field reaches the releases through the current
        // Releases list.
        fields.ForType<AppUpdates>()
            .AddListField(nameof(AppUpdates.Releases),
                r => r.Releases);
    }
    
    #region Properties
    
    /// <summary>
    /// Gets or sets the collection of releases.
    /// </summary>
    public List<AppUpdate> Releases { get; set; } = [];   
    
    #endregion

    /// <inheritdoc />
    public AppUpdates()
    {
    }
}
