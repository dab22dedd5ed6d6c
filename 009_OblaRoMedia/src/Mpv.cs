namespace OblaRo.Media;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

internal static class Mpv
{
  private const string LibMpv = "mpv";

  static Mpv()
  {
    // The resolver applies to every DllImport in this assembly, so other names must return zero to
    // fall back to default probing.
    NativeLibrary.SetDllImportResolver(typeof(Mpv).Assembly, (name, _, _) =>
    {
      if (name != LibMpv)
      {
        return nint.Zero;
      }

      // Candidates are tried in order and the first that loads wins, so bundled copies take
      // precedence over Homebrew installs.
      foreach (string candidate in GetLibMpvCandidates())
      {
        if (NativeLibrary.TryLoad(candidate, out IntPtr handle))
        {
          return handle;
        }
      }

      // Returning zero lets the runtime try its own search for the bare name.
      return nint.Zero;
    });
  }

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern nint mpv_create();

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_initialize(nint mpv);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_command_async(nint mpv, ulong reply_userdata, nint args);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern void mpv_terminate_destroy(nint mpv);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_get_property(nint mpv, byte[] name, MpvFormat format, out long value);

  /// <summary>
  /// Both aliases bind to mpv_get_property; the format argument must match the out type or libmpv
  /// writes the wrong number of bytes.
  /// </summary>
  [DllImport(LibMpv, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_get_property_double(nint mpv, byte[] name, MpvFormat format, out double value);

  [DllImport(LibMpv, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_get_property_flag(nint mpv, byte[] name, MpvFormat format, out int value);

  /// <summary>
  /// The returned pointer is owned by libmpv and must be released with mpv_free.
  /// </summary>
  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern nint mpv_get_property_string(nint mpv, byte[] name);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern void mpv_free(nint data);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_set_option_string(nint mpv, byte[] name, byte[] value);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_command(nint mpv, nint args);

  // Render API functions
  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern unsafe int mpv_render_context_create(out nint renderContext, nint mpv, MpvRenderParam* parameters);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern void mpv_render_context_free(nint renderContext);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern unsafe int mpv_render_context_render(nint renderContext, MpvRenderParam* parameters);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern void mpv_render_context_set_update_callback(nint renderContext, nint callback, nint callbackContext);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern ulong mpv_render_context_update(nint renderContext);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern nint mpv_error_string(int error);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern void mpv_set_wakeup_callback(nint ctx, nint callback, nint d);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_observe_property(nint ctx, ulong reply_userdata, byte[] name, MpvFormat format);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern nint mpv_wait_event(nint ctx, double timeout);

  [DllImport(LibMpv, CallingConvention = CallingConvention.Cdecl)]
  public static extern int mpv_request_log_messages(nint ctx, byte[] min_level);

  /// <summary>
  /// Gets the candidate libmpv file names to try.
  /// Windows: relative path to libmpv folder. macOS: application folder and common Homebrew paths.
  /// Linux: the system's versioned library name.
  /// </summary>
  private static IEnumerable<string> GetLibMpvCandidates()
  {
    if (OperatingSystem.IsWindows())
    {
      // The Windows build looks only in the bundled libmpv folder beside the application.
      yield return Path.Combine(AppContext.BaseDirectory, "libmpv", "libmpv-2.dll");
    }
    else if (OperatingSystem.IsMacOS())
    {
      yield return Path.Combine(AppContext.BaseDirectory, "libmpv.dylib");
      yield return Path.Combine(AppContext.BaseDirectory, "libmpv.2.dylib");
      yield return "/opt/homebrew/lib/libmpv.dylib";
      yield return "/opt/homebrew/lib/libmpv.2.dylib";
    }
    else if (OperatingSystem.IsLinux())
    {
      // Debian's libmpv2 installs only the versioned name; libmpv.so comes with libmpv-dev.
      yield return "libmpv.so.2";
    }
  }
}

/// <summary>
/// Process-local pool of libmpv handles. A single libmpv context can be reused for subsequent cues of the same
/// output display kind instead of being torn down and recreated, which avoids the costly destroy/init cycle at the
/// cue boundary.
/// </summary>
internal static class MpvCorePool
{
  private static readonly object _lock = new();
  private static readonly List<MpvCore> _cores = [];

  /// <summary>
  /// Rents an idle core tied to <paramref name="device"/>, or null when none is available. The core
  /// must be reset (<see cref="MpvVideoPlayback.ResetForReuse"/>) and reloaded before use.
  /// </summary>
  public static MpvCore? TryRent(OblaRo.Graphics.Rendering.IGlRenderDevice device)
  {
    // Renting and returning run on different threads across cue boundaries, so the list is only
    // touched under the lock.
    lock (_lock)
    {
      // Only hand out a parked core that was created on the same device.
      for (int i = _cores.Count - 1; i >= 0; i--)
      {
        // A render context belongs to the graphics device it was made on, so a core from another
        // device cannot draw here.
        if (ReferenceEquals(_cores[i].Device, device))
        {
          MpvCore core = _cores[i];
          _cores.RemoveAt(i);
          return core;
        }
      }
    }

    // Null tells the caller to create a fresh core for this device.
    return null;
  }

  /// <summary>
  /// The core is parked as is; resetting its playback state is left to whoever rents it next.
  /// </summary>
  public static void Return(MpvCore core)
  {
    lock (_lock)
    {
      _cores.Add(core);
    }
  }
}

/// <summary>
/// Owns a single libmpv context and its render context for the lifetime of the pool.
/// </summary>
internal sealed class MpvCore
{
  /// <summary>
  /// Handle from mpv_create; the core owns it until it is destroyed with mpv_terminate_destroy.
  /// </summary>
  public required nint Handle { get; init; }

  public required OblaRo.Graphics.Rendering.IGlRenderDevice Device { get; init; }

  /// <summary>Zero until the first render context is created on this device.</summary>
  public nint RenderContext { get; set; }

  /// <summary>Keeps the proc-address delegate alive while a render context references it; null if never created.</summary>
  public Delegate? GetProcAddressKeepAlive { get; set; }
}
