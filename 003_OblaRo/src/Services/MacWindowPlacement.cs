/*
 * Fits saved or requested window sizes into a screen's working area, in pixels. TryGetSavedBounds
 * picks the screen holding the saved rectangle's center and clips the rectangle to that screen's
 * working area. TryGetCenteredBounds scales DIP sizes to pixels, centers them on a reference
 * rectangle, and shifts the result inside the matching screen, or else the primary or first
 * screen. Both return false with default bounds when no screen or non-empty rectangle results.
 */
using Avalonia;
using OblaRo.Settings;

namespace OblaRo.Services {
   ///<summary>Pure placement logic for macOS windows.</summary>
   public static class MacWindowPlacement {
      ///<summary>Computes restored bounds from virtual-desktop pixels.</summary>
      public static bool TryGetSavedBounds(IReadOnlyList<ScreenInfo> screens, WindowPlacement? saved, out PixelRect bounds, out bool isMaximized) {
         bounds = default;
         isMaximized = false;
         if(saved is null || saved.Width <= 0 || saved.Height <= 0) return false;
         var saved_Bounds = new PixelRect(saved.X, saved.Y, saved.Width, saved.Height);
         // Restoring fails here, with no fallback screen, when the saved center lies on no screen.
         if(!TryFindScreen(screens, saved_Bounds.Center, out var screen)) return false;
         // Clipping can shrink the window, and the result is empty when the center sits in the
         // screen bounds but outside its working area.
         var intersection = saved_Bounds.Intersect(screen.WorkingArea);
         if(intersection.Width <= 0 || intersection.Height <= 0) return false;
         bounds = intersection;
         isMaximized = saved.IsMaximized;
         return true;
      }

      ///<summary>Computes a centered proposal from DIP dimensions.</summary>
      public static bool TryGetCenteredBounds(IReadOnlyList<ScreenInfo> screens, PixelRect around, double widthDips, double heightDips, double desktopScaling, out PixelRect bounds) {
         bounds = default;
         if(widthDips <= 0 || heightDips <= 0 || desktopScaling <= 0) return false;
         if(!TryFindScreen(screens, around.Center, out var screen) && !TryGetPrimary(screens, out screen)) return false;
         var width = (int)Math.Round(widthDips * desktopScaling);
         var height = (int)Math.Round(heightDips * desktopScaling);
         var position = around.Center;
         // Integer halving: a width of 801 puts 400 pixels left of center.
         var result = new PixelRect(position.X - (width / 2), position.Y - (height / 2), width, height);
         bounds = KeepWithin(result, screen.WorkingArea);
         return bounds.Width > 0 && bounds.Height > 0;
      }

      ///<summary>Keeps a non-empty proposal within a working area.</summary>
      static PixelRect KeepWithin(PixelRect rect, PixelRect area) {
         var x = rect.X;
         var y = rect.Y;
         // Right and bottom are clamped before left and top, so a rectangle larger than the area
         // keeps its size and overhangs past the right and bottom edges.
         if(x + rect.Width > area.Right) x = area.Right - rect.Width;
         if(y + rect.Height > area.Bottom) y = area.Bottom - rect.Height;
         if(x < area.X) x = area.X;
         if(y < area.Y) y = area.Y;
         return new(x, y, rect.Width, rect.Height);
      }

      ///<summary>Finds the containing screen.</summary>
      static bool TryFindScreen(IReadOnlyList<ScreenInfo> screens, PixelPoint point, out ScreenInfo screen) {
         foreach(var item in screens) {
            // The first screen in list order that contains the point wins.
            if(item.Bounds.Contains(point)) {
               screen = item;
               return true;
            }
         }
         screen = default;
         return false;
      }

      ///<summary>Gets the primary or first available screen.</summary>
      static bool TryGetPrimary(IReadOnlyList<ScreenInfo> screens, out ScreenInfo screen) {
         foreach(var item in screens) {
            if(item.IsPrimary) {
               screen = item;
               return true;
            }
         }
         if(screens.Count > 0) {
            screen = screens[0];
            return true;
         }
         screen = default;
         return false;
      }
   }
}
