using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Represents an update to the application.
/// </summary>
public class AppUpdate : SerializableObject<AppUpdate>
{
    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        // Registers the inherited fields before this type's own; without this call the base class
        // fields would not be serialized.
        base.FillSerializableFields(fields);

        // Each field is keyed by its property name through nameof, so renaming a property also
        // renames its stored field. The flags IsLatest through IsSuppressed are stored values;
        // nothing here derives them from the version fields.
        fields.ForType<AppUpdate>()
            .Add(nameof(AppUpdate.Name), 
                r => r.Name, 
                (r, v) => r.Name = v
            ).Add(nameof(AppUpdate.Platform),
                r => r.Platform,
                (r, v) => r.Platform = v
            ).Add(nameof(AppUpdate.Sku),
                r => r.Sku,
                (r, v) => r.Sku = v
            ).Add(nameof(AppUpdate.Version),
                r => r.Version,
                (r, v) => r.Version = v
            ).Add(nameof(AppUpdate.MinVersion),
                r => r.MinVersion,
                (r, v) => r.MinVersion = v
            ).Add(nameof(AppUpdate.MaxVersion),
                r => r.MaxVersion,
                (r, v) => r.MaxVersion = v
            ).Add(nameof(AppUpdate.Description),
                r => r.Description,
                (r, v) => r.Description = v
            ).Add(nameof(AppUpdate.Filename),
                r => r.Filename,
                (r, v) => r.Filename = v
            ).Add(nameof(AppUpdate.ReleaseNotes),
                r => r.ReleaseNotes,
                (r, v) => r.ReleaseNotes = v
            ).Add(nameof(AppUpdate.InfoUri),
                r => r.InfoUri,
                (r, v) => r.InfoUri = v
            ).Add(nameof(AppUpdate.Tags),
                r => r.Tags.Text,
                (r, v) => r.Tags.Text = v
            ).Add(nameof(AppUpdate.IsLatest),
                r => r.IsLatest,
                (r, v) => r.IsLatest = v
            ).Add(nameof(AppUpdate.IsUpgrade),
                r => r.IsUpgrade,
                (r, v) => r.IsUpgrade = v
            ).Add(nameof(AppUpdate.IsDowngrade),
                r => r.IsDowngrade,
                (r, v) => r.IsDowngrade = v
            ).Add(nameof(AppUpdate.IsInstalled),
                r => r.IsInstalled,
                (r, v) => r.IsInstalled = v
            ).Add(nameof(AppUpdate.IsSuppressed),
                r => r.IsSuppressed,
                (r, v) => r.IsSuppressed = v
            );
    }
    
    /// <summary>
    /// Gets the name to display for the update.
    /// </summary>
    public string DisplayName => 
        string.IsNullOrWhiteSpace(this.Name) ? 
            string.IsNullOrWhiteSpace(this.Version) ? 
                string.IsNullOrWhiteSpace(this.Description) ? 
                    string.IsNullOrWhiteSpace(this.Filename) ? "Update" : this.Filename : this.Description : $"Version {this.Version}" : this.Name;

    #region Properties
    
    /// <summary>
    /// Gets or sets the name of the update.
    /// </summary>
    public string? Name { get; set; }
    
    /// <summary>
    /// Gets or sets the version of the update.
    /// </summary>
    public string? Version { get; set; }
    
    /// <summary>
    /// Gets or sets the minimum prior version required to install the update.
    /// </summary>
    public string? MinVersion { get; set; }
    
    /// <summary>
    /// Gets or sets the maximum prior version required to install the update.
    /// </summary>
    public string? MaxVersion { get; set; }
    
    /// <summary>
    /// Gets or sets the target platform.
    /// </summary>
    public string? Platform { get; set; }
    
    /// <summary>
    /// Gets or sets the target SKU.
    /// </summary>
    public string? Sku { get; set; }
    
    /// <summary>
    /// Gets the conditions associated with the update.
    /// </summary>
    public Tags Tags { get; } = new();
    
    /// <summary>
    /// Gets or sets the description of the update.
    /// </summary>
    public string? Description { get; set; }
    
    /// <summary>
    /// Gets or sets the name of the file.
    /// </summary>
    public string? Filename { get; set; }
    
    /// <summary>
    /// Gets or sets the information URI.
    /// </summary>
    public string? InfoUri { get; set; }
    
    /// <summary>
    /// Gets or sets the release notes.
    /// </summary>
    public string? ReleaseNotes { get; set; }
    
    /// <summary>
    /// Gets or sets whether this update is the latest available version.
    /// </summary>
    public bool IsLatest { get; set; }
    
    /// <summary>
    /// Gets or sets whether this update qualifies as an upgrade.
    /// </summary>
    public bool IsUpgrade { get; set; }
    
    /// <summary>
    /// Gets or sets whether this update qualifies as a down-grade.
    /// </summary>
    public bool IsDowngrade { get; set; }
    
    /// <summary>
    /// Gets or sets whether the system is currently running this version.
    /// </summary>
    public bool IsInstalled { get; set; }
    
    /// <summary>
    /// Gets or sets whether this update is suppressed.
    /// </summary>
    public bool IsSuppressed { get; set; }
    
    #endregion
    
    /// <inheritdoc />
    public AppUpdate()
    {
    }
}
