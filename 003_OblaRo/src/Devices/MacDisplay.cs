using System.Runtime.InteropServices;

using OblaRo.Collections;
using OblaRo.Interop;
using OblaRo.Spatial;

namespace OblaRo.Devices;

/// <summary>
/// A display read from AppKit's <c>[NSScreen screens]</c>. The list is read once and kept until
/// <see cref="Invalidate"/>; the first screen is the primary one (the one with the menu bar).
/// Bounds are in device pixels with the origin at the primary screen's top left.
/// </summary>
public class MacDisplay : Display, IMacDisplay
{
   private const string LibObjC = "/usr/lib/libobjc.A.dylib";
   private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";

   private static readonly object _lock = new();
   private static IReadOnlyArray<IMacDisplay>? _all;

   private delegate nint LookupFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
   private delegate nint MsgSendFn(nint receiver, nint selector);
   private delegate nint MsgSendLongFn(nint receiver, nint selector, long arg);
   private delegate long MsgSendReturnLongFn(nint receiver, nint selector);
   private delegate double MsgSendDoubleFn(nint receiver, nint selector);
   private delegate NSRect MsgSendRectFn(nint receiver, nint selector);
   private delegate void MsgSendRectStretFn(out NSRect result, nint receiver, nint selector);

   [StructLayout(LayoutKind.Sequential)]
   private struct NSRect
   {
      public double X, Y, Width, Height;
   }

   public MacDisplay(string name, ExtentI pixelBounds, ExtentI workingArea, double backingScale, bool isPrimary, nint screen)
   {
      Name = name;
      PixelBounds = pixelBounds;
      WorkingArea = workingArea;
      MonitorHandle = screen;
      DpiScale = new Vector((float)(1 / backingScale));
      IsPrimary = isPrimary;
   }

   /// <summary>The screen less the menu bar and the Dock (NSScreen's visibleFrame), in device pixels.</summary>
   public ExtentI WorkingArea { get; }

   /// <summary>The NSScreen.</summary>
   public nint MonitorHandle { get; }

   /// <summary>The displays, read from AppKit on first use after <see cref="Invalidate"/>.</summary>
   public static IReadOnlyArray<IMacDisplay> AllDisplays
   {
      get
      {
         lock (_lock)
            return _all ??= ReadScreens();
      }
   }

   /// <summary>Drops the kept list, so the next <see cref="AllDisplays"/> reads the screens again.</summary>
   public static void Invalidate()
   {
      lock (_lock)
         _all = null;
   }

   /// <summary>
   /// The display whose bounds are <paramref name="bounds"/>, else the one holding
   /// <paramref name="center"/>, else the primary one, else the first.
   /// </summary>
   public static IMacDisplay? Resolve(IReadOnlyArray<IMacDisplay> displays, ExtentI? bounds, PointI? center)
   {
      if (bounds is { } b && displays.FirstOrDefault(d => d.PixelBounds == b) is { } byBounds)
         return byBounds;

      if (center is { } c && displays.FirstOrDefault(d => Contains(d.PixelBounds, c)) is { } byCenter)
         return byCenter;

      return displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();
   }

   private static bool Contains(ExtentI e, PointI p)
      => p.X >= e.Left && p.X < e.Right && p.Y >= e.Top && p.Y < e.Bottom;

   private static IReadOnlyArray<IMacDisplay> ReadScreens()
   {
      var getClass = Dlsym.Function<LookupFn>(LibObjC, "objc_getClass");
      var sel = Dlsym.Function<LookupFn>(LibObjC, "sel_registerName");
      var send = Dlsym.Function<MsgSendFn>(LibObjC, "objc_msgSend");
      var sendLong = Dlsym.Function<MsgSendLongFn>(LibObjC, "objc_msgSend");
      var sendReturnLong = Dlsym.Function<MsgSendReturnLongFn>(LibObjC, "objc_msgSend");
      var sendDouble = Dlsym.Function<MsgSendDoubleFn>(LibObjC, "objc_msgSend");
      // AppKit is loaded so that NSScreen is known to the runtime.
      _ = Dlsym.Address(AppKit, "NSApp");

      var screens = send(getClass("NSScreen"), sel("screens"));
      var count = screens == 0 ? 0 : sendReturnLong(screens, sel("count"));
      var result = new IMacDisplay[count];
      double primaryTop = 0;
      for (var i = 0; i < count; i++)
      {
         var screen = sendLong(screens, sel("objectAtIndex:"), i);
         var frame = GetFrame(screen, sel("frame"));
         var scale = sendDouble(screen, sel("backingScaleFactor"));
         if (scale <= 0)
            scale = 1;

         // Cocoa's origin is the primary screen's bottom left, with y going up.
         if (i == 0)
            primaryTop = frame.Y + frame.Height;

         var name = Marshal.PtrToStringUTF8(send(send(screen, sel("localizedName")), sel("UTF8String"))) ?? $"Display {i + 1}";
         ExtentI ToPixels(NSRect r) => new ExtentI(
            (int)Math.Round(r.X * scale),
            (int)Math.Round((primaryTop - r.Y - r.Height) * scale),
            (int)Math.Round(r.Width * scale),
            (int)Math.Round(r.Height * scale));
         result[i] = new MacDisplay(name, ToPixels(frame), ToPixels(GetFrame(screen, sel("visibleFrame"))), scale, i == 0, screen);
      }

      return new ReadOnlyArray<IMacDisplay>(result, true);
   }

   /// <summary>
   /// NSRect is four doubles: Arm64 returns it from plain objc_msgSend, x86_64 through
   /// objc_msgSend_stret.
   /// </summary>
   private static NSRect GetFrame(nint screen, nint selector)
   {
      if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
         return Dlsym.Function<MsgSendRectFn>(LibObjC, "objc_msgSend")(screen, selector);

      Dlsym.Function<MsgSendRectStretFn>(LibObjC, "objc_msgSend_stret")(out var frame, screen, selector);
      return frame;
   }
}
