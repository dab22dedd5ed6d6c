using OblaRo.Data;
// ReSharper disable RedundantNameQualifier

namespace OblaRo.Models;

/// <summary>
/// Represents the configuration for installing an application update.
/// </summary>
public class AppUpdateConfig : SerializableObject<AppUpdateConfig>
{
    /// <inheritdoc />
    protected override void FillSerializableFields(IDataFields fields)
    {
        // Registers the inherited fields before this type's own.
        base.FillSerializableFields(fields);

        // Update is a nested AppUpdate stored as one field and may be null. The two commands are
        // kept as plain strings; nothing here checks or runs them.
        fields.ForType<AppUpdateConfig>()
            .Add(nameof(AppUpdateConfig.Update), 
                r => r.Update, 
                (r, v) => r.Update = v
            ).Add(nameof(AppUpdateConfig.InstallPath),
                r => r.InstallPath,
                (r, v) => r.InstallPath = v
            ).Add(nameof(AppUpdateConfig.PreInstallCommand),
                r => r.PreInstallCommand,
                (r, v) => r.PreInstallCommand = v
            ).Add(nameof(AppUpdateConfig.PostInstallCommand),
                r => r.PostInstallCommand,
                (r, v) => r.PostInstallCommand = v
            ).Add(nameof(AppUpdateConfig.OriginalVersion),
                r => r.OriginalVersion,
                (r, v) => r.OriginalVersion = v
            );
    }

    #region Properties

    /// <summary>
    /// Gets or sets the update to install.
    /// </summary>
    public AppUpdate? Update { get; set; }
    
    /// <summary>
    /// Gets or sets the installation path.
    /// </summary>
    public string? InstallPath { get; set; }
    
    /// <summary>
    /// Gets or sets the shell command to execute before installation.
    /// </summary>
    public string? PreInstallCommand { get; set; }
    
    /// <summary>
    /// Gets or sets the shell command to execute after installation.
    /// </summary>
    public string? PostInstallCommand { get; set; }

    /// <summary>
    /// Gets or sets the original version.
    /// </summary>
    public string? OriginalVersion { get; set; }

    #endregion

    /// <inheritdoc />
    public AppUpdateConfig()
    {
    }
}
