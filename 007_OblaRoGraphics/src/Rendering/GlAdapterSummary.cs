using System.Text.RegularExpressions;

namespace OblaRo.Graphics.Rendering;

public static partial class GlAdapterSummary
{
   /// <summary>
   /// The GPU's name as exposed by ANGLE over Direct3D:
   /// "ANGLE (vendor, chip (0xDEVICEID) Direct3DNN vs_N ps_N, D3DNN-driver)".
   /// The chip and the driver are kept; the device id, the API version and the
   /// shader-model tokens are dropped.
   /// </summary>
   [GeneratedRegex(@"^ANGLE \([^,]+, (?<adapter>.+?)(?: \(0x[0-9A-Fa-f]+\))? Direct3D\d+(?: vs_\S+ ps_\S+)?, D3D\d+-(?<driver>[^,)]+)\)$")]
   private static partial Regex AngleDirect3DRenderer();

   public static string Describe(GlBackend backend, string? renderer, string? version)
   {
      // Whitespace-only or null renderer strings are treated as unknown.
      renderer = renderer?.Trim();

      if (string.IsNullOrEmpty(renderer))
      {
         return "unknown adapter";
      }

      switch (backend)
      {
         // A native context keeps the renderer string whole and appends the GL version when there
         // is one.
         case GlBackend.Native:
            version = version?.Trim();

            return !string.IsNullOrEmpty(version)
               ? $"{renderer}, OpenGL {version}"
               : renderer;

         // ANGLE backends try to shorten the renderer to chip plus driver; when the format does
         // not match, the trimmed string is returned as is.
         default:
            Match match = AngleDirect3DRenderer().Match(renderer);

            return match.Success
               ? $"{match.Groups["adapter"].Value.Trim()}, driver {match.Groups["driver"].Value.Trim()}"
               : renderer;
      }
   }
}
