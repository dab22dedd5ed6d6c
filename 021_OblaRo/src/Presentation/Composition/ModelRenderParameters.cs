using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Presentation.Composition;

/// <summary>Render parameters of a shown model.</summary>
public static class ModelRenderParameters
{
  /// <summary>
  /// Stamps a 3-D model's fill content with the render parameters the model viewer settings page stores:
  /// the background tint when its switch is on and transparent when off, the standard bloom, and the
  /// scene environment — an imported custom one falls back to the standard rig when its file is absent.
  /// </summary>
  public static Content Stamp(Content fill, ModelViewerSettings settings, IPaths paths)
  {
    // Resolved once per stamp, so a custom environment whose file has gone becomes the standard
    // rig with no path instead of a dangling reference.
    var (environment, customEnvironment) = ResolveEnvironment(settings.Environment, settings.CustomEnvironment, paths);
    return fill with
    {
      Background = settings.IsBackgroundVisible ? settings.BackgroundColor.ToObsidian() : Colors.Transparent,
      BloomStrength = 0.75f,
      Environment = environment,
      CustomEnvironment = customEnvironment,
    };
  }

  /// <summary>
  /// The scene environment a shown fill should carry: an imported custom environment resolves to its
  /// catalogue file (falling back to the standard rig when absent), anything else passes through.
  /// </summary>
  public static (ModelEnvironment Environment, string? Custom) ResolveEnvironment(
    ModelEnvironment environment,
    string? customFileName,
    IPaths paths)
  {
    // Only a custom environment needs the catalogue; any other value passes through and any custom
    // file name is dropped.
    if (environment != ModelEnvironment.Custom)
    {
      return (environment, null);
    }

    var path = ModelEnvironmentStore.ResolvePath(paths, customFileName);
    // When the store resolves no path, as for a missing file or no file name, the result falls
    // back to the standard rig with no custom path.
    return path is null ? (ModelEnvironment.StudioSoft, null) : (ModelEnvironment.Custom, path);
  }

  /// <summary>
  /// Restores the scene environment a saved remembered-view carries, resolving a custom one through the
  /// catalogue: falls back to the standard rig when its file is absent, and passes a fill that
  /// carries no saved environment through unchanged.
  /// </summary>
  public static Content RestoreEnvironment(Content fill, ModelEnvironment? saved, string? customFileName, IPaths paths)
  {
    // A null saved environment leaves the fill as it was, keeping whatever environment it already
    // carries.
    if (saved is not { } environment)
    {
      return fill;
    }

    var (value, custom) = ResolveEnvironment(environment, customFileName, paths);
    return fill with { Environment = value, CustomEnvironment = custom };
  }
}
