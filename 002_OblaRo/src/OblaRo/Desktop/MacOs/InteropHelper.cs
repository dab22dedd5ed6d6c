/*
 * Bridges the app to AppKit through raw Objective-C runtime calls for window chrome and the menu
 * bar. A menu guard watches key-window changes and swizzles showAppMenuOnly and
 * showWindowMenuWithAppMenu on AvnWindow and AvnPanelWindow, so that a nearly empty window menu
 * can't replace a full menu bar. When the bar does go hollow, the guard re-applies a retained copy
 * of the last full bar or invokes a managed callback. Traffic-light offsets are stored per window
 * and re-applied from window and button frame-change notifications, and a re-entry flag stops the
 * button moves from feeding back into that loop. Screen queries match a top-left pixel rectangle
 * against each NSScreen frame; other methods handle the title-bar double-click action, the Fill
 * toggle, frame size and background color.
 */
using System.Runtime.InteropServices;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Desktop.MacOs;

/// <summary>
/// Registered as a singleton, so the guarded window, the per-window dictionaries and the one-time
/// observer classes are shared by every window in the process.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IInteropHelper))]
public class InteropHelper : IInteropHelper
{
    /// <summary>
    /// Application-scope class, selectors and shared NSApplication are filled in by the constructor
    /// and left zero when not running on macOS.
    /// </summary>
    private readonly nint s_appClass;
    private readonly nint s_sharedApplicationGetter;
    private readonly nint s_optionsGetter;
    private readonly nint s_optionsSetter;
    private readonly nint s_sharedApp;
    /// <summary>
    /// Callbacks are held in fields so the delegates stay reachable while the Objective-C runtime
    /// holds their function pointers as method implementations.
    /// </summary>
    private NotificationCallback? _menuGuardKeyChangedCallback;
    private NotificationCallback? _menuGuardWillCloseCallback;
    /// <summary>
    /// Instance of the OblaRoMenuBarGuard class; it becomes nonzero once GuardMenuBar has
    /// registered its notifications and swizzles, which makes later calls skip that setup.
    /// </summary>
    private nint _menuGuardObserver;
    /// <summary>
    /// Window whose menu bar is guarded; the latest GuardMenuBar call wins, and the will-close
    /// handler resets it to zero.
    /// </summary>
    private nint _menuGuardWindow;
    private Action? _menuGuardReapply;
    // Strong ref to the swizzle IMPs — keeps the delegates alive while macOS
    // holds the raw function pointer installed into AvnWindow/AvnPanelWindow.
    private MacInteropHelper.VoidImp? _showAppMenuOnlyImp;
    private MacInteropHelper.VoidImp? _showWindowMenuImp;
    /// <summary>
    /// Last main menu seen with at least three items, held with an extra retain so it can be
    /// re-applied after a window's own menu has emptied the bar.
    /// </summary>
    private nint _lastFullMenu;
    // AppKit standard traffic-light buttons
    private readonly nint s_standardWindowButton;
    private readonly nint s_frame;
    private readonly nint s_setFrameOrigin;
    /// <summary>
    /// Delegates behind the OblaRoTrafficLightObserver methods, kept alive for the same reason as
    /// the menu-guard ones.
    /// </summary>
    private NotificationCallback? _windowChangedCallback;
    private NotificationCallback? _windowWillCloseCallback;
    private NotificationCallback? _viewFrameChangedCallback;
    /// <summary>
    /// Set once by EnsureNativeObserver; ApplyOffsetsCore uses it together with
    /// _notificationCenter, _viewFrameChangedSel and _viewFrameDidChangeName to register per-button
    /// observers, so all four must be filled first.
    /// </summary>
    private nint _nativeObserver;
    private nint _notificationCenter;
    private nint _viewFrameChangedSel;
    private nint _viewFrameDidChangeName;
    /// <summary>
    /// Re-entry flag set while ApplyOffsets runs, because setFrameOrigin: on the buttons can post
    /// frame-change notifications back into HandleViewFrameChanged.
    /// </summary>
    private bool _applyingOffsets;
    // Original IMPs of showAppMenuOnly / showWindowMenuWithAppMenu and the
    // _menu ivar, keyed per swizzled class; lookup walks the instance's
    // class hierarchy by class identity.
    private readonly Dictionary<nint, nint> _origShowAppMenuOnly = [];
    private readonly Dictionary<nint, nint> _origShowWindowMenu = [];
    private readonly Dictionary<nint, nint> _windowMenuIvars = [];
    /// <summary>
    /// Selectors used by the tracking-area refresh, registered once per instance.
    /// </summary>
    private readonly nint s_bounds = MacInteropHelper.sel_registerName("bounds");
    private readonly nint s_superview = MacInteropHelper.sel_registerName("superview");
    private readonly nint s_updateTrackingAreas = MacInteropHelper.sel_registerName("updateTrackingAreas");
    private readonly nint s_trackingAreas = MacInteropHelper.sel_registerName("trackingAreas");
    private readonly nint s_count = MacInteropHelper.sel_registerName("count");
    private readonly nint s_objectAtIndex = MacInteropHelper.sel_registerName("objectAtIndex:");
    private readonly nint s_rect = MacInteropHelper.sel_registerName("rect");
    private readonly nint s_options = MacInteropHelper.sel_registerName("options");
    private readonly nint s_owner = MacInteropHelper.sel_registerName("owner");
    private readonly nint s_userInfo = MacInteropHelper.sel_registerName("userInfo");
    private readonly nint s_removeTrackingArea = MacInteropHelper.sel_registerName("removeTrackingArea:");
    private readonly nint s_addTrackingArea = MacInteropHelper.sel_registerName("addTrackingArea:");
    private readonly nint s_convertRectToView = MacInteropHelper.sel_registerName("convertRect:toView:");
    private readonly nint s_convertRectFromView = MacInteropHelper.sel_registerName("convertRect:fromView:");
    private readonly nint s_initWithRect = MacInteropHelper.sel_registerName("initWithRect:options:owner:userInfo:");
    /// <summary>
    /// Offset state per NSWindow pointer; an entry exists only after OffsetTrafficLights and is
    /// removed when that window closes.
    /// </summary>
    private readonly Dictionary<nint, TrafficLightState> _trafficLights = [];
    // Pre-Fill frames for the Fill toggle, keyed per window so a second
    // window doesn't clobber the first one's restore frame.
    private readonly Dictionary<nint, MacInteropHelper.NSRect> _fillRestoreFrames = [];
    // Prevents duplicate frame-change observer registrations per button
    private readonly HashSet<nint> _observedButtons = [];

    /// <summary>
    /// Style-mask bit checked so that offsets are not applied while the window is in native full
    /// screen.
    /// </summary>
    private const long NSWindowStyleMaskFullScreen = 1L << 14;

    /// <summary>
    /// Signature of an Objective-C method taking one object argument, matching the v@:@ type
    /// encoding used when the methods are added: void return, self, _cmd, notification.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NotificationCallback(nint self, nint cmd, nint notification);

    public InteropHelper()
    {
        // Off macOS every cached handle stays zero.
        if (!Globals.Platform.Runtime.IsMacOs)
            return;

        // Cache application-scope selectors
        s_appClass = MacInteropHelper.objc_getClass("NSApplication"u8);
        s_sharedApplicationGetter = MacInteropHelper.sel_getUid("sharedApplication"u8);
        s_sharedApp = MacInteropHelper.intptr_objc_msgSend(s_appClass, s_sharedApplicationGetter);
        s_optionsGetter = MacInteropHelper.sel_getUid("presentationOptions"u8);
        s_optionsSetter = MacInteropHelper.sel_getUid("setPresentationOptions:"u8);

        s_standardWindowButton = MacInteropHelper.sel_getUid("standardWindowButton:"u8);
        s_frame = MacInteropHelper.sel_getUid("frame"u8);
        s_setFrameOrigin = MacInteropHelper.sel_getUid("setFrameOrigin:"u8);
    }

    public void SetWindowLevel(nint nsWindow, int level) => MacInteropHelper.objc_msgSend_int(nsWindow, MacInteropHelper.sel_registerName("setLevel:"u8), level);

    /// <summary>
    /// Points the guard at nsWindow and its managed fallback, runs the one-time observer and
    /// swizzle setup on the first call, and then checks the bar immediately.
    /// </summary>
    public void GuardMenuBar(nint nsWindow, Action reapplyMenu)
    {
        _menuGuardWindow = nsWindow;
        _menuGuardReapply = reapplyMenu;

        // Already observing: just re-check the bar for the new window.
        if (_menuGuardObserver != nint.Zero)
        {
            // The handler ignores its arguments and reads the window from _menuGuardWindow, so
            // passing zeros is enough for a direct check.
            HandleWindowKeyChanged(nint.Zero, nint.Zero, nint.Zero);
            return;
        }

        var windowDidResignKeySel = MacInteropHelper.sel_registerName("oblaRoWindowKeyChanged:"u8);
        var windowWillCloseSel = MacInteropHelper.sel_registerName("oblaRoMenuGuardWindowWillClose:"u8);
        _menuGuardKeyChangedCallback = HandleWindowKeyChanged;
        _menuGuardWillCloseCallback = HandleMenuGuardWindowWillClose;

        // Runtime class whose two methods forward to the managed handlers; it is created only
        // once, because the observer check above returns early on later calls.
        var observerClass = MacInteropHelper.objc_allocateClassPair(MacInteropHelper.objc_getClass("NSObject"u8), "OblaRoMenuBarGuard"u8, nint.Zero);
        MacInteropHelper.class_addMethod(observerClass, windowDidResignKeySel, Marshal.GetFunctionPointerForDelegate(_menuGuardKeyChangedCallback), "v@:@"u8);
        MacInteropHelper.class_addMethod(observerClass, windowWillCloseSel, Marshal.GetFunctionPointerForDelegate(_menuGuardWillCloseCallback), "v@:@"u8);
        MacInteropHelper.objc_registerClassPair(observerClass);
        _menuGuardObserver = MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.intptr_objc_msgSend(observerClass, MacInteropHelper.sel_registerName("alloc"u8)), MacInteropHelper.sel_registerName("init"u8));

        var notificationCenter = MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.objc_getClass("NSNotificationCenter"u8), MacInteropHelper.sel_registerName("defaultCenter"u8));
        var addObserverSel = MacInteropHelper.sel_registerName("addObserver:selector:name:object:"u8);
        // Key resignation and key gain both route to the same handler, so the bar is rechecked
        // whenever focus moves between windows; a zero object means notifications from every
        // window.
        foreach (var name in (ReadOnlySpan<string>)["NSWindowDidResignKeyNotification", "NSWindowDidBecomeKeyNotification"])
            MacInteropHelper.Void_objc_msgSend_4IntPtr(notificationCenter, addObserverSel, _menuGuardObserver, windowDidResignKeySel, NSString(name), nint.Zero);
        MacInteropHelper.Void_objc_msgSend_4IntPtr(notificationCenter, addObserverSel, _menuGuardObserver, windowWillCloseSel, NSString("NSWindowWillCloseNotification"), nint.Zero);

        // Swizzling runs once, together with the observer setup and before the first check, so
        // that check's showWindowMenuWithAppMenu call already passes through the replacement.
        InstallMenuBarSwizzles();

        HandleWindowKeyChanged(nint.Zero, nint.Zero, nint.Zero);
    }

    // Swizzle Avalonia's showAppMenuOnly / showWindowMenuWithAppMenu on
    // AvnWindow and AvnPanelWindow so they cannot strip the menu bar; the
    // original IMPs are kept per class for pass-through.
    private void InstallMenuBarSwizzles()
    {
        // The ??= keeps one delegate per kind, so the pointer installed into each class always
        // comes from the same object the field keeps alive.
        _showAppMenuOnlyImp ??= ShowAppMenuOnlyReplacement;
        _showWindowMenuImp ??= ShowWindowMenuReplacement;
        nint showAppSel = MacInteropHelper.sel_registerName("showAppMenuOnly"u8);
        nint showWindowSel = MacInteropHelper.sel_registerName("showWindowMenuWithAppMenu"u8);

        foreach (var name in (ReadOnlySpan<string>)["AvnWindow", "AvnPanelWindow"])
        {
            nint cls = MacInteropHelper.objc_getClass(name);
            if (cls == nint.Zero) continue;

            // The ivar is read later to count the window's own menu items in
            // ShowWindowMenuReplacement.
            nint menuIvar = MacInteropHelper.class_getInstanceVariable(cls, "_menu");

            nint showAppSelImp = MacInteropHelper.class_getInstanceMethod(cls, showAppSel);
            nint showWindowSelImp = MacInteropHelper.class_getInstanceMethod(cls, showWindowSel);
            // A class missing the ivar or either method is skipped entirely, so the three
            // dictionaries always gain entries for the same classes together.
            if (menuIvar == nint.Zero || showAppSelImp == nint.Zero || showWindowSelImp == nint.Zero) continue;

            _windowMenuIvars[cls] = menuIvar;
            // method_setImplementation returns the previous IMP, which is stored so the
            // replacements can pass calls through to it.
            _origShowAppMenuOnly[cls] = MacInteropHelper.method_setImplementation(showAppSelImp, Marshal.GetFunctionPointerForDelegate(_showAppMenuOnlyImp));
            _origShowWindowMenu[cls] = MacInteropHelper.method_setImplementation(showWindowSelImp, Marshal.GetFunctionPointerForDelegate(_showWindowMenuImp));
        }
    }

    // Walks the instance's class hierarchy up to the class whose IMPs were
    // swizzled.
    private nint ResolveSwizzledClass(nint self)
    {
        // Membership in _origShowWindowMenu marks a swizzled class; a subclass instance resolves
        // to its nearest swizzled ancestor, and zero means none was found.
        for (nint cls = MacInteropHelper.object_getClass(self);
             cls != nint.Zero;
             cls = MacInteropHelper.class_getSuperclass(cls))
        {
            if (_origShowWindowMenu.ContainsKey(cls))
                return cls;
        }

        return nint.Zero;
    }

    /// <summary>
    /// Replacement for showAppMenuOnly: once NSApplication has a main menu the call is dropped, so
    /// the bar is never reduced to the app menu alone.
    /// </summary>
    private void ShowAppMenuOnlyReplacement(nint self, nint cmd)
    {
        try
        {
            // Only let the original run while no main menu is installed yet.
            if (MacInteropHelper.intptr_objc_msgSend(s_sharedApp, MacInteropHelper.sel_registerName("mainMenu"u8)) != nint.Zero)
                return;

            nint cls = ResolveSwizzledClass(self);
            // Calls the stored original IMP as a two-argument void function with the same self and
            // _cmd.
            if (cls != nint.Zero && _origShowAppMenuOnly.TryGetValue(cls, out nint original) && original != nint.Zero)
                Marshal.GetDelegateForFunctionPointer<MacInteropHelper.VoidImp>(original)(self, cmd);
        }
        catch { /* leaving the bar stock is the worst case */ }
    }

    /// <summary>
    /// Replacement for showWindowMenuWithAppMenu; it passes through to the original unless the
    /// item-count thresholds below show the call would hollow the bar.
    /// </summary>
    private void ShowWindowMenuReplacement(nint self, nint cmd)
    {
        try
        {
            nint cls = ResolveSwizzledClass(self);
            if (cls == nint.Zero || !_origShowWindowMenu.TryGetValue(cls, out nint original) || original == nint.Zero)
                return;

            // Block the call when this window's own menu is nearly empty
            // while the menu bar is full, so it can't replace the full bar.
            if (_windowMenuIvars.TryGetValue(cls, out nint ivar) && ivar != nint.Zero)
            {
                nint ownMenu = MacInteropHelper.object_getIvar(self, ivar);

                // A null _menu counts as zero items.
                long ownMenuItems = ownMenu == nint.Zero
                    ? 0L
                    : MacInteropHelper.Int64_objc_msgSend(ownMenu, MacInteropHelper.sel_registerName("numberOfItems"u8));
                // Example: an own menu with 1 item and a bar with 5 items blocks the call; an own
                // menu with 4 items, or a bar with only 2 items, lets the original run.
                if (ownMenuItems < 2 && MenuBarItemCount() >= 3L)
                    return;
            }

            Marshal.GetDelegateForFunctionPointer<MacInteropHelper.VoidImp>(original)(self, cmd);
        }
        catch { }
    }

    /// <summary>
    /// Item count of NSApplication's main menu, or 0 when none is set; this class treats three or
    /// more items as a full bar.
    /// </summary>
    private long MenuBarItemCount()
    {
        nint mainMenu = MacInteropHelper.intptr_objc_msgSend(s_sharedApp, MacInteropHelper.sel_registerName("mainMenu"u8));
        return mainMenu == nint.Zero
            ? 0L
            : MacInteropHelper.Int64_objc_msgSend(mainMenu, MacInteropHelper.sel_registerName("numberOfItems"u8));
    }

    /// <summary>
    /// Keeps exactly one retained reference to the latest full main menu: the same pointer is
    /// ignored, while a different one releases the previous menu and retains the new one.
    /// </summary>
    private void CaptureFullMenu()
    {
        nint mainMenu = MacInteropHelper.intptr_objc_msgSend(s_sharedApp, MacInteropHelper.sel_registerName("mainMenu"u8));
        if (mainMenu == nint.Zero || mainMenu == _lastFullMenu) return;
        if (_lastFullMenu != nint.Zero)
            MacInteropHelper.intptr_objc_msgSend(_lastFullMenu, MacInteropHelper.sel_registerName("release"u8));
        MacInteropHelper.intptr_objc_msgSend(mainMenu, MacInteropHelper.sel_registerName("retain"u8));
        _lastFullMenu = mainMenu;
    }

    /// <summary>
    /// Serves both as notification handler and as direct check. With a full bar it only records it;
    /// otherwise it asks the window to show its menu, re-applies the saved full menu if the bar is
    /// still hollow, and falls back to the managed callback when the native steps can't reach three
    /// items.
    /// </summary>
    private void HandleWindowKeyChanged(nint self, nint cmd, nint notification)
    {
        try
        {
            nint nsWindow = _menuGuardWindow;
            // Zero after the guarded window closes, which makes every later notification a no-op
            // until GuardMenuBar is called again.
            if (nsWindow == nint.Zero)
                return;

            // The bar is already full: remember it.
            if (MenuBarItemCount() >= 3L)
            {
                CaptureFullMenu();
                return;
            }

            nint showAppSel = MacInteropHelper.sel_registerName("showWindowMenuWithAppMenu"u8);
            if (!MacInteropHelper.Bool_objc_msgSend_IntPtr(nsWindow, MacInteropHelper.sel_registerName("respondsToSelector:"u8), showAppSel))
                return;

            // This message goes through ShowWindowMenuReplacement when the window's class was
            // swizzled; since the bar has fewer than three items at this point, the replacement
            // lets the original run.
            MacInteropHelper.intptr_objc_msgSend(nsWindow, showAppSel);
            // Still hollow: re-apply the last full bar and show it again.
            if (MenuBarItemCount() < 3L && _lastFullMenu != nint.Zero)
            {
                nint applyMenuSel = MacInteropHelper.sel_registerName("applyMenu:"u8);
                if (MacInteropHelper.Bool_objc_msgSend_IntPtr(nsWindow, MacInteropHelper.sel_registerName("respondsToSelector:"u8), applyMenuSel))
                {
                    // applyMenu: installs the retained full menu on the window before the menu is
                    // shown again.
                    MacInteropHelper.Void_objc_msgSend_IntPtr(nsWindow, applyMenuSel, _lastFullMenu);
                    MacInteropHelper.intptr_objc_msgSend(nsWindow, showAppSel);
                }
            }
            if (MenuBarItemCount() >= 3L)
            {
                CaptureFullMenu();
                Log.Info("[menubar] guard restored the bar");
            }
            else
            {
                Log.Info("[menubar] native menu hollow; escalating to managed reapply");
                // Also reached when no full menu was ever captured or when the window doesn't
                // respond to applyMenu:.
                _menuGuardReapply?.Invoke();
            }
        }
        catch { }
    }

    /// <summary>
    /// Only the guarded window's close clears the guard; closes of other windows leave it in place.
    /// </summary>
    private void HandleMenuGuardWindowWillClose(nint self, nint cmd, nint notification)
    {
        try
        {
            nint closedWindow = MacInteropHelper.intptr_objc_msgSend(notification, MacInteropHelper.sel_registerName("object"u8));
            if (closedWindow == _menuGuardWindow)
                _menuGuardWindow = nint.Zero;
        }
        catch { }
    }

    /// <summary>
    /// Finds the screen whose frame, flipped to a top-left origin, matches pixelBounds within half
    /// a unit on all four values, and shrinks the bounds by that screen's rounded-up safe-area
    /// insets.
    /// </summary>
    public bool TryGetSafeArea(ExtentI pixelBounds, out ExtentI safeArea)
    {
        // Preset so callers get the unchanged bounds on every false return and when insets aren't
        // available.
        safeArea = pixelBounds;

        nint screens = MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.objc_getClass("NSScreen"u8), MacInteropHelper.sel_registerName("screens"u8));
        long count = MacInteropHelper.Int64_objc_msgSend(screens, s_count);
        if (count == 0)
            return false;

        // Cocoa's origin is bottom-left of the primary display; Avalonia's is top-left.
        // Flip using screens[0], which per Cocoa's contract is always the primary.
        var primaryFrame = MacInteropHelper.GetFrame(MacInteropHelper.intptr_objc_msgSend_long(screens, s_objectAtIndex, 0), s_frame);
        var primaryHeight = primaryFrame.Height;

        for (long i = 0; i < count; i++)
        {
            nint screen = MacInteropHelper.intptr_objc_msgSend_long(screens, s_objectAtIndex, i);
            var screenFrame = MacInteropHelper.GetFrame(screen, s_frame);

            if (Math.Abs(screenFrame.X - pixelBounds.X) > 0.5) continue;
            // Top-left Y equals primaryHeight minus the Cocoa bottom Y minus the height. Example:
            // a primary height of 1080 and a screen above it at Y 1080 with height 1440 gives 1080
            // - 1080 - 1440 = -1440.
            if (Math.Abs(primaryHeight - screenFrame.Y - screenFrame.Height - pixelBounds.Y) > 0.5) continue;
            if (Math.Abs(screenFrame.Width - pixelBounds.Width) > 0.5) continue;
            if (Math.Abs(screenFrame.Height - pixelBounds.Height) > 0.5) continue;

            var selector = MacInteropHelper.sel_registerName("safeAreaInsets"u8);
            if (!MacInteropHelper.Bool_objc_msgSend_IntPtr(screen, MacInteropHelper.sel_registerName("respondsToSelector:"u8), selector))
                return true;

            var edgeInsets = MacInteropHelper.GetEdgeInsets(screen, selector);
            // Ceiling rounds partial insets outward; for example, a 37.5 top inset removes 38 from
            // the top.
            var top = (int)Math.Ceiling(edgeInsets.Top);
            var bottom = (int)Math.Ceiling(edgeInsets.Bottom);
            var left = (int)Math.Ceiling(edgeInsets.Left);
            var right = (int)Math.Ceiling(edgeInsets.Right);
            safeArea = new(pixelBounds.X + left, pixelBounds.Y + top, pixelBounds.Width - left - right, pixelBounds.Height - top - bottom);
            return true;
        }

        // Reached only when no screen matched.
        return false;
    }

    /// <summary>
    /// Uses the same screen match as TryGetSafeArea and returns that screen's backingScaleFactor,
    /// keeping 1 if the reported factor is not positive; any match returns true.
    /// </summary>
    public bool TryGetBackingScaleFactor(ExtentI pixelBounds, out double scale)
    {
        scale = 1;

        nint screens = MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.objc_getClass("NSScreen"u8), MacInteropHelper.sel_registerName("screens"u8));
        long count = MacInteropHelper.Int64_objc_msgSend(screens, s_count);
        if (count == 0)
            return false;

        var primaryFrame = MacInteropHelper.GetFrame(MacInteropHelper.intptr_objc_msgSend_long(screens, s_objectAtIndex, 0), s_frame);
        var primaryHeight = primaryFrame.Height;

        for (long i = 0; i < count; i++)
        {
            nint screen = MacInteropHelper.intptr_objc_msgSend_long(screens, s_objectAtIndex, i);
            var screenFrame = MacInteropHelper.GetFrame(screen, s_frame);

            if (Math.Abs(screenFrame.X - pixelBounds.X) > 0.5) continue;
            if (Math.Abs(primaryHeight - screenFrame.Y - screenFrame.Height - pixelBounds.Y) > 0.5) continue;
            if (Math.Abs(screenFrame.Width - pixelBounds.Width) > 0.5) continue;
            if (Math.Abs(screenFrame.Height - pixelBounds.Height) > 0.5) continue;

            // The matching display's backing scale factor.
            var factor = MacInteropHelper.Double_objc_msgSend(screen, MacInteropHelper.sel_registerName("backingScaleFactor"u8));
            if (factor > 0)
                scale = factor;
            return true;
        }

        return false;
    }

    // Per-window traffic-light offset state
    private sealed class TrafficLightState
    {
        public bool HasSpacing;
        public bool HasApplied;
        // Close button's origin before the offsets; re-captured whenever the
        // button is found away from the last applied origin.
        public MacInteropHelper.NSPoint CloseDefault;
        /// <summary>
        /// Each button's offset from the close button, so Spacing[0] is always (0, 0).
        /// </summary>
        public readonly MacInteropHelper.NSPoint[] Spacing = new MacInteropHelper.NSPoint[3];
        /// <summary>
        /// Origins last passed to setFrameOrigin:, used to tell our own placement apart from an
        /// AppKit relayout.
        /// </summary>
        public readonly MacInteropHelper.NSPoint[] Applied = new MacInteropHelper.NSPoint[3];
        public double Dx, Dy;
    }

    // Stores the offsets for the window and applies them; window and
    // button frame-change notifications re-apply them later.
    public void OffsetTrafficLights(nint nsWindow, double dx, double dy)
    {
        if (!_trafficLights.TryGetValue(nsWindow, out var state))
        {
            state = new TrafficLightState();
            _trafficLights[nsWindow] = state;
        }
        // Repeat calls only replace Dx and Dy; the captured spacing and the default origin are
        // kept.
        state.Dx = dx;
        state.Dy = dy;

        // Observer setup must run before ApplyOffsets, which registers per-button observers using
        // the handles that setup creates.
        EnsureNativeObserver();
        ApplyOffsets(nsWindow, state);
    }

    // Guarded against re-entry from the frame changes our own moves trigger.
    private void ApplyOffsets(nint nsWindow, TrafficLightState state)
    {
        if (_applyingOffsets)
            return;

        _applyingOffsets = true;
        try
        {
            ApplyOffsetsCore(nsWindow, state);
        }
        finally
        {
            _applyingOffsets = false;
        }
    }

    /// <summary>
    /// Returns without changes if any of the three buttons is missing.
    /// </summary>
    private void ApplyOffsetsCore(nint nsWindow, TrafficLightState state)
    {
        var buttons = new nint[3];
        var frames = new MacInteropHelper.NSRect[3];
        for (int i = 0; i < 3; i++)
        {
            // Indexes 0, 1 and 2 are AppKit's close, miniaturize and zoom buttons.
            buttons[i] = MacInteropHelper.intptr_objc_msgSend_long(nsWindow, s_standardWindowButton, i);
            if (buttons[i] == nint.Zero)
                return;
            frames[i] = MacInteropHelper.GetFrame(buttons[i], s_frame);
        }

        // Watch each button's frame so AppKit's own relayout gets re-offset.
        for (int i = 0; i < 3; i++)
        {
            // HashSet.Add returns false for a button that is already registered, keeping one
            // observer per button.
            if (_observedButtons.Add(buttons[i]))
            {
                MacInteropHelper.Void_objc_msgSend_Bool(buttons[i], MacInteropHelper.sel_registerName("setPostsFrameChangedNotifications:"u8), true);
                MacInteropHelper.Void_objc_msgSend_4IntPtr(_notificationCenter, MacInteropHelper.sel_registerName("addObserver:selector:name:object:"u8), _nativeObserver, _viewFrameChangedSel, _viewFrameDidChangeName, buttons[i]);
            }
        }

        // Spacing between the buttons is captured once from AppKit's layout.
        if (!state.HasSpacing)
        {
            for (int i = 0; i < 3; i++)
                state.Spacing[i] = new MacInteropHelper.NSPoint { X = frames[i].X - frames[0].X, Y = frames[i].Y - frames[0].Y };
            state.HasSpacing = true;
        }

        // The close button's current origin becomes the new default on the first pass, or when it
        // sits more than half a point from where it was last put, which means AppKit moved it.
        if (!state.HasApplied || Math.Abs(frames[0].X - state.Applied[0].X) > 0.5 ||
            Math.Abs(frames[0].Y - state.Applied[0].Y) > 0.5)
            state.CloseDefault = new MacInteropHelper.NSPoint { X = frames[0].X, Y = frames[0].Y };

        bool needsApply = false;
        for (int i = 0; i < 3; i++)
        {
            // Dy is subtracted because Cocoa's Y grows upward, so a positive dy moves the buttons
            // down. Example: default (7, 6), minimize spacing (20, 0), dx 10 and dy 4 give (37,
            // 2).
            var target = new MacInteropHelper.NSPoint { X = state.CloseDefault.X + state.Spacing[i].X + state.Dx, Y = state.CloseDefault.Y + state.Spacing[i].Y - state.Dy };
            // setFrameOrigin: is sent on every pass, but only a real move of more than half a
            // point on any button triggers the tracking-area rebuild.
            needsApply |= Math.Abs(frames[i].X - target.X) > 0.5 || Math.Abs(frames[i].Y - target.Y) > 0.5;
            MacInteropHelper.Void_objc_msgSend_NSPoint(buttons[i], s_setFrameOrigin, target);
            state.Applied[i] = target;
        }
        state.HasApplied = true;

        // Tracking areas don't follow moved buttons; rebuild them after a real move.
        if (needsApply)
            RefreshTrackingAreas(buttons);
    }

    /// <summary>
    /// Computes the union of the three buttons in window coordinates and asks every ancestor view
    /// to update its tracking areas. Then, on each ancestor, it replaces the first area whose size
    /// matches the union within 2 points but whose origin isn't already on the union.
    /// </summary>
    private void RefreshTrackingAreas(nint[] buttons)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var button in buttons)
        {
            // A zero target view in convertRect:toView: converts to window coordinates.
            var converted = MacInteropHelper.ConvertRect(button, MacInteropHelper.GetFrame(button, s_bounds), nint.Zero, s_convertRectToView);
            minX = Math.Min(minX, converted.X);
            minY = Math.Min(minY, converted.Y);
            maxX = Math.Max(maxX, converted.X + converted.Width);
            maxY = Math.Max(maxY, converted.Y + converted.Height);
        }
        var union = new MacInteropHelper.NSRect { X = minX, Y = minY, Width = maxX - minX, Height = maxY - minY };

        for (var view = Superview(buttons[0]); view != nint.Zero; view = Superview(view))
            MacInteropHelper.intptr_objc_msgSend(view, s_updateTrackingAreas);

        for (var view = Superview(buttons[0]); view != nint.Zero; view = Superview(view))
        {
            nint areas = MacInteropHelper.intptr_objc_msgSend(view, s_trackingAreas);
            long count = MacInteropHelper.Int64_objc_msgSend(areas, s_count);
            for (long index = 0; index < count; index++)
            {
                nint area = MacInteropHelper.intptr_objc_msgSend_long(areas, s_objectAtIndex, index);
                var current = MacInteropHelper.ConvertRect(view, MacInteropHelper.GetFrame(area, s_rect), nint.Zero, s_convertRectToView);
                // Areas of a different size are unrelated to the buttons, and areas already at the
                // union origin need no change.
                if (Math.Abs(current.Width - union.Width) > 2 || Math.Abs(current.Height - union.Height) > 2 || (Math.Abs(current.X - union.X) < 0.5 && Math.Abs(current.Y - union.Y) < 0.5))
                    continue;

                long options = MacInteropHelper.Int64_objc_msgSend(area, s_options);
                nint owner = MacInteropHelper.intptr_objc_msgSend(area, s_owner);
                nint userInfo = MacInteropHelper.intptr_objc_msgSend(area, s_userInfo);
                // The replacement copies the old area's options, owner and userInfo, and takes the
                // union converted back into the view's own coordinates.
                nint replacement = MacInteropHelper.intptr_objc_msgSend_NSRect_Long_2IntPtr(MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.objc_getClass("NSTrackingArea"u8), MacInteropHelper.sel_registerName("alloc"u8)), s_initWithRect, MacInteropHelper.ConvertRect(view, union, nint.Zero, s_convertRectFromView), options, owner, userInfo);
                MacInteropHelper.Void_objc_msgSend_IntPtr(view, s_removeTrackingArea, area);
                MacInteropHelper.Void_objc_msgSend_IntPtr(view, s_addTrackingArea, replacement);
                // Balances the alloc; the view keeps its own reference after addTrackingArea:.
                MacInteropHelper.intptr_objc_msgSend(replacement, MacInteropHelper.sel_registerName("release"u8));
                // At most one area is replaced per ancestor view.
                break;
            }
        }
    }

    private nint Superview(nint view) => MacInteropHelper.intptr_objc_msgSend(view, s_superview);

    /// <summary>
    /// Follows the user's AppleActionOnDoubleClick default; a missing value and any unrecognised
    /// string both zoom, and the method returns true in every case.
    /// </summary>
    public bool PerformTitleBarDoubleClickAction(nint nsWindow)
    {
        nint defaults = MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.objc_getClass("NSUserDefaults"u8), MacInteropHelper.sel_registerName("standardUserDefaults"u8));
        nint key = NSString("AppleActionOnDoubleClick");
        nint value = MacInteropHelper.intptr_objc_msgSend_IntPtr(defaults, MacInteropHelper.sel_registerName("stringForKey:"u8), key);
        string action = value == IntPtr.Zero ? "Maximize" : Marshal.PtrToStringUTF8(MacInteropHelper.intptr_objc_msgSend(value, MacInteropHelper.sel_registerName("UTF8String"u8)))!;

        switch (action)
        {
            case "None":
                return true;

            case "Minimize":
                MacInteropHelper.Void_objc_msgSend_IntPtr(nsWindow, MacInteropHelper.sel_registerName("miniaturize:"u8), IntPtr.Zero);
                return true;

            case "Fill":
                FillScreen(nsWindow);
                return true;

            default: // "Maximize"
                MacInteropHelper.Void_objc_msgSend_IntPtr(nsWindow, MacInteropHelper.sel_registerName("zoom:"u8), IntPtr.Zero);
                return true;
        }
    }

    /// <summary>
    /// Example: a frame at Y 100 with height 600, resized to height 800, gives Y -100 and keeps the
    /// top edge at 700; the change is displayed without animation.
    /// </summary>
    public void SetWindowFrameSize(nint nsWindow, double width, double height)
    {
        var currentFrame = MacInteropHelper.GetFrame(nsWindow, s_frame);
        // Cocoa's origin is bottom-left; pin the current top edge instead of growing downward.
        var newFrame = new MacInteropHelper.NSRect { X = currentFrame.X, Y = currentFrame.Y + currentFrame.Height - height, Width = width, Height = height };
        MacInteropHelper.Void_objc_msgSend_NSRect_Bool_Bool(nsWindow, MacInteropHelper.sel_registerName("setFrame:display:animate:"u8), newFrame, true, false);
    }

    public bool ExtendWindowToFullScreen { get; set; }

    public void SetWindowBackgroundColor(nint nsWindow, double red, double green, double blue)
    {
        // Alpha is fixed at 1.0, so the background is always opaque.
        nint color = MacInteropHelper.intptr_objc_msgSend_4Double(MacInteropHelper.objc_getClass("NSColor"u8), MacInteropHelper.sel_registerName("colorWithSRGBRed:green:blue:alpha:"u8), red, green, blue, 1.0);
        MacInteropHelper.Void_objc_msgSend_IntPtr(nsWindow, MacInteropHelper.sel_registerName("setBackgroundColor:"u8), color);
    }

    // Toggles the window between the display's visibleFrame (menubar- and Dock-excluded,
    // unlike AppKit's zoom:) and its pre-Fill frame.
    private void FillScreen(nint nsWindow)
    {
        nint screen = MacInteropHelper.intptr_objc_msgSend(nsWindow, MacInteropHelper.sel_registerName("screen"u8));
        if (screen == IntPtr.Zero) return;

        var visibleFrame = MacInteropHelper.GetFrame(screen, MacInteropHelper.sel_registerName("visibleFrame"u8));
        var currentFrame = MacInteropHelper.GetFrame(nsWindow, s_frame);

        nint setFrameSel = MacInteropHelper.sel_registerName("setFrame:display:animate:"u8);

        // Only return to the saved frame once Fill actually expanded the window — a
        // window that was already at Fill size (e.g. restored at the saved Fill frame)
        // must Fill the screen on its first double-click, not restore.
        if (RectsEqual(in currentFrame, in visibleFrame) && _fillRestoreFrames.TryGetValue(nsWindow, out var restoreFrame))
        {
            // Removing the entry makes the next double-click Fill again instead of restoring.
            _fillRestoreFrames.Remove(nsWindow);
            MacInteropHelper.Void_objc_msgSend_NSRect_Bool_Bool(nsWindow, setFrameSel, restoreFrame, true, true);
            return;
        }

        // Example: an 800x600 window saves that frame and grows to the visible frame; the next
        // call finds the frame equal within 1 point and restores 800x600.
        _fillRestoreFrames[nsWindow] = currentFrame;
        MacInteropHelper.Void_objc_msgSend_NSRect_Bool_Bool(nsWindow, setFrameSel, visibleFrame, true, true);
    }

    /// <summary>
    /// Each component must differ by less than one point.
    /// </summary>
    private static bool RectsEqual(in MacInteropHelper.NSRect a, in MacInteropHelper.NSRect b) => Math.Abs(a.X - b.X) < 1 && Math.Abs(a.Y - b.Y) < 1 && Math.Abs(a.Width - b.Width) < 1 && Math.Abs(a.Height - b.Height) < 1;

    /// <summary>
    /// Builds the OblaRoTrafficLightObserver class and its instance once; later calls return at the
    /// first check.
    /// </summary>
    private void EnsureNativeObserver()
    {
        if (_nativeObserver != IntPtr.Zero) return;

        nint windowChangedSel = MacInteropHelper.sel_registerName("oblaRoWindowChanged:"u8);
        nint windowWillCloseSel = MacInteropHelper.sel_registerName("oblaRoWindowWillClose:"u8);
        _viewFrameChangedSel = MacInteropHelper.sel_registerName("oblaRoViewFrameChanged:"u8);
        _windowChangedCallback = HandleWindowChanged;
        _windowWillCloseCallback = HandleWindowWillClose;
        _viewFrameChangedCallback = HandleViewFrameChanged;

        nint observerClass = MacInteropHelper.objc_allocateClassPair(MacInteropHelper.objc_getClass("NSObject"u8), "OblaRoTrafficLightObserver"u8, nint.Zero);
        MacInteropHelper.class_addMethod(observerClass, windowChangedSel, Marshal.GetFunctionPointerForDelegate(_windowChangedCallback), "v@:@"u8);
        MacInteropHelper.class_addMethod(observerClass, windowWillCloseSel, Marshal.GetFunctionPointerForDelegate(_windowWillCloseCallback), "v@:@"u8);
        MacInteropHelper.class_addMethod(observerClass, _viewFrameChangedSel, Marshal.GetFunctionPointerForDelegate(_viewFrameChangedCallback), "v@:@"u8);
        MacInteropHelper.objc_registerClassPair(observerClass);
        _nativeObserver = MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.intptr_objc_msgSend(observerClass, MacInteropHelper.sel_registerName("alloc"u8)), MacInteropHelper.sel_registerName("init"u8));

        _notificationCenter = MacInteropHelper.intptr_objc_msgSend(MacInteropHelper.objc_getClass("NSNotificationCenter"u8), MacInteropHelper.sel_registerName("defaultCenter"u8));
        // Cached for the per-button registrations made in ApplyOffsetsCore.
        _viewFrameDidChangeName = NSString("NSViewFrameDidChangeNotification");
        nint addObserverSel = MacInteropHelper.sel_registerName("addObserver:selector:name:object:"u8);
        var namespaceNotificationNames = new[] {
            "NSWindowDidResizeNotification", "NSWindowDidMoveNotification",
            "NSWindowDidBecomeKeyNotification", "NSWindowDidBecomeMainNotification",
            "NSWindowDidExitFullScreenNotification", "NSWindowDidUpdateNotification"
        };
        // Resize, move, key, main, full-screen exit and update notifications from any window all
        // re-run the offsets through HandleWindowChanged.
        foreach (var name in namespaceNotificationNames)
            MacInteropHelper.Void_objc_msgSend_4IntPtr(_notificationCenter, addObserverSel, _nativeObserver, windowChangedSel, NSString(name), IntPtr.Zero);
        MacInteropHelper.Void_objc_msgSend_4IntPtr(_notificationCenter, addObserverSel, _nativeObserver, windowWillCloseSel, NSString("NSWindowWillCloseNotification"), IntPtr.Zero);
    }

    /// <summary>
    /// Creates an NSString from the managed string through stringWithUTF8String:.
    /// </summary>
    private static nint NSString(string value) => MacInteropHelper.intptr_objc_msgSend_utf8(MacInteropHelper.objc_getClass("NSString"), MacInteropHelper.sel_registerName("stringWithUTF8String:"), value);

    private static bool IsNativeFullScreen(nint nsWindow) => (MacInteropHelper.Int64_objc_msgSend(nsWindow, MacInteropHelper.sel_registerName("styleMask"u8)) & NSWindowStyleMaskFullScreen) != 0;

    private void HandleWindowChanged(nint self, nint cmd, nint notification)
    {
        try
        {
            nint nsWindow = MacInteropHelper.intptr_objc_msgSend(notification, MacInteropHelper.sel_registerName("object"u8));
            // Only windows that were given offsets are touched, and none of them while in native
            // full screen.
            if (_trafficLights.TryGetValue(nsWindow, out var state) && !IsNativeFullScreen(nsWindow))
                ApplyOffsets(nsWindow, state);
        }
        catch { /* never let a native-callback exception cross into AppKit's runtime */ }
    }

    private void HandleWindowWillClose(nint self, nint cmd, nint notification)
    {
        try
        {
            nint nsWindow = MacInteropHelper.intptr_objc_msgSend(notification, MacInteropHelper.sel_registerName("object"u8));
            // Dropping the window's state also empties the whole observed-button set, so the next
            // apply on any window registers its buttons again.
            if (_trafficLights.Remove(nsWindow))
                _observedButtons.Clear();
            // Forgets any pending Fill restore frame for the closed window.
            _fillRestoreFrames.Remove(nsWindow);
        }
        catch { /* never let a native-callback exception cross into AppKit's runtime */ }
    }

    private void HandleViewFrameChanged(nint self, nint cmd, nint notification)
    {
        try
        {
            // Our own reposition produces further frame changes; don't
            // re-enter on those.
            if (_applyingOffsets)
                return;

            // The notification's button isn't inspected, so every tracked window is re-applied;
            // each pass sets the flag again, which blocks nested calls.
            foreach (var (nsWindow, state) in _trafficLights)
            {
                if (!IsNativeFullScreen(nsWindow))
                    ApplyOffsets(nsWindow, state);
            }
        }
        catch { /* never let a native-callback exception cross into AppKit's runtime */ }
    }
}
