using System;
using System.ComponentModel;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// How the engine reaches an OpenGL implementation, and which one it got.
/// </summary>
public static class GlBackendSelection
{
   /// <summary>
   /// `OBLARO_GL_BACKEND` overrides the configured default (native, angle,
   /// angle-warp or auto).
   /// </summary>
   public const string EnvironmentVariable = "OBLARO_GL_BACKEND";

   /// <summary>
   /// What the application asked for, used when the environment variable is
   /// not set.
   /// </summary>
   public static GlBackendRequest Default { get; set; }

   /// <summary>
   /// The backend in use, or null before any engine has initialized.
   /// </summary>
   public static GlBackend? Active { get; private set; }

   /// <summary>
   /// The context as it reports itself, for console attribution.
   /// </summary>
   public static string? ActiveDescription { get; private set; }

   /// <summary>
   /// The GPU behind the context, not its version string.
   /// </summary>
   public static string? ActiveAdapter { get; private set; }

   /// <summary>
   /// The requested backend: the environment override when set, otherwise
   /// <see cref="Default"/>.
   /// </summary>
   public static GlBackendRequest Resolve()
   {
      // An environment value that is set but blank falls back to Default just as an unset one
      // does.
      var text = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();

      if (string.IsNullOrEmpty(text))
      {
         return Default;
      }

      // Matching ignores case and accepts aliases; any other value throws, so a mistyped override
      // fails at startup rather than being silently ignored.
      return text.ToLowerInvariant() switch
      {
         "native" or "glfw" or "wgl" => GlBackendRequest.Native,
         "angle" or "angle-d3d11" => GlBackendRequest.Angle,
         "warp" or "angle-warp" => GlBackendRequest.AngleWarp,
         "auto" or "automatic" => GlBackendRequest.Automatic,
         _ => throw new ArgumentException(
            $"{EnvironmentVariable}='{text}' is not one of native, angle, angle-warp, auto.")
      };
   }

   /// <summary>
   /// The last caller wins; the three properties are assigned one after another with no lock.
   /// </summary>
   public static void ReportActive(GlBackend backend, string description, string adapter)
   {
      Active = backend;
      ActiveDescription = description;
      ActiveAdapter = adapter;
   }

   /// <summary>
   /// Stays null until ReportActive has run at least once.
   /// </summary>
   public static string? ActiveSummary
      => Active is GlBackend active ? $"{DisplayName(active)} — {ActiveAdapter}" : null;

   /// <summary>
   /// Backends without a display name listed here fall back to the enum's name.
   /// </summary>
   public static string DisplayName(GlBackend backend) => backend switch
   {
      GlBackend.Native => "Native OpenGL",
      GlBackend.Angle => "ANGLE over Direct3D 11",
      GlBackend.AngleWarp => "ANGLE over Direct3D 11 (WARP, software)",
      _ => backend.ToString(),
   };
}
