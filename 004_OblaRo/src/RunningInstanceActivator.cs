using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Win32;

namespace OblaRo
{
	/// <summary>
	/// Gives the window of the running copy of OblaRo back to the person who has just
	/// launched it again.
	/// </summary>
	public static class RunningInstanceActivator
	{
		/// <summary>
		/// Whether <see cref="LogUnanswered"/> has already recorded a declined launch.
		/// </summary>
		private static int _loggedUnanswered;

		/// <summary>
		/// Allows any process to bring its windows to the foreground, so that the running
		/// instance can come forward when a new copy asks it to.
		/// </summary>
		public static void AllowForegroundTakeover()
		{
			// Nothing to grant off Windows, where the native call does not exist; returning early
			// keeps the call from being reached there.
			if (!OperatingSystem.IsWindows())
			{
				return;
			}
			try
			{
				// A failure here only costs the running copy its chance to come forward, so it is
				// traced and startup goes on.
				User32.AllowSetForegroundWindow(User32.ASFW_ANY);
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"[{nameof(RunningInstanceActivator)}] {ex.Message}");
			}
		}

		/// <summary>
		/// Brings <paramref name="mainWindow"/> forward or, when there is none, the first of
		/// <paramref name="windows"/> that shows the main view-model. Returns whether a
		/// window was brought forward.
		/// </summary>
		public static bool Activate(Window? mainWindow, IEnumerable<Window>? windows)
		{
			try
			{
				// A missing main window is not the end: a window showing the main view-model can
				// still be chosen.
				Window? target = ChooseTarget(mainWindow, windows);
				if (target is null)
				{
					Log.Info($"OblaRo was launched again, but there is no window to bring forward ({DescribeState()}).");
					return false;
				}

				// The result is logged either way, so a launch that found a window but could not
				// raise it still leaves a trace.
				bool brought = BringToFront(target);
				Log.Info($"OblaRo was launched again; {(brought ? "brought" : "could not bring")} {target.GetType().Name} forward ({DescribeState()}).");
				return brought;
			}
			catch (Exception ex)
			{
				// Activation runs in answer to another process; an exception here must not escape
				// into the caller.
				Log.Handle(ex);
				return false;
			}
		}

		/// <summary>
		/// Whether a second launch can still be answered: the dispatcher has not started
		/// shutting down and the application context is not shutting down.
		/// </summary>
		public static bool CanAnswer(Dispatcher dispatcher) =>
			CanAnswer(dispatcher.HasShutdownStarted, WpfOblaRoContext.Instance?.IsShuttingDown);

		/// <summary>
		/// The composition of <see cref="CanAnswer(Dispatcher)"/>'s two checks,
		/// separated from <see cref="WpfOblaRoContext.Instance"/> so the rule can be
		/// exercised on its own.
		/// </summary>
		internal static bool CanAnswer(bool dispatcherShutdownStarted, bool? isShuttingDown) =>
			!dispatcherShutdownStarted && isShuttingDown != true;

		/// <summary>
		/// Records that a second launch was turned away rather than silently lost.
		///
		/// Once per process, because a second report adds nothing. The log write sits
		/// inside a <see langword="try"/> because this runs on the background thread of
		/// <see cref="SingleInstanceHandshake.Listen"/>.
		/// </summary>
		public static void LogUnanswered()
		{
			// Exchange sets the flag and reports the old value in one step, so two racing calls
			// still log only once.
			if (Interlocked.Exchange(ref _loggedUnanswered, 1) != 0)
			{
				return;
			}
			try
			{
				Log.Info("OblaRo was launched again while shutting down; the new copy starts when this one has exited.");
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"[{nameof(RunningInstanceActivator)}] {ex.Message}");
			}
		}

		/// <summary>
		/// The window to bring forward: the main window when there is one, otherwise the
		/// first window whose data context is the main view-model.
		/// </summary>
		/// <remarks>
		/// Split out of <see cref="Activate"/> so the rule can be exercised without a
		/// window being shown.
		/// </remarks>
		internal static Window? ChooseTarget(Window? mainWindow, IEnumerable<Window>? windows) =>
			mainWindow ?? windows?.FirstOrDefault(w => w?.DataContext is IMainViewModel);

		/// <summary>
		/// Prefers native foreground activation, falls back to plain <see cref="Window.Activate"/>
		/// when there is no native handle.
		/// </summary>
		private static bool BringToFront(Window target)
		{
			// Off Windows there is no interop handle; zero sends the call down the plain WPF path.
			nint handle = OperatingSystem.IsWindows() ? new WindowInteropHelper(target).Handle : IntPtr.Zero;
			// The native path is taken only on Microsoft's WPF with a real handle; any other
			// runtime or a missing handle uses Window.Activate.
			if (handle == IntPtr.Zero || !Globals.Platform.Runtime.IsMicrosoftWpf)
			{
				// Without a native handle only a visible window can be activated.
				if (!target.IsVisible)
				{
					return false;
				}
				// Activate on a minimised window would leave it minimised, so it is restored
				// first.
				if (target.WindowState == WindowState.Minimized)
				{
					target.WindowState = WindowState.Normal;
				}
				return target.Activate();
			}

			if (User32.IsIconic(handle))
			{
				// SetForegroundWindow has no effect on a minimised window.
				User32.ShowWindow(handle, User32.SW_RESTORE);
			}

			// An open dialog owned by the window is brought forward instead, so focus lands where
			// input is expected; a hidden or absent popup falls back to the window itself.
			nint popup = User32.GetLastActivePopup(handle);
			return User32.SetForegroundWindow(popup != IntPtr.Zero && User32.IsWindowVisible(popup) ? popup : handle);
		}

		/// <summary>
		/// Describes where the running instance stands with respect to starting up and
		/// shutting down, for the log.
		/// <c>WpfOblaRoContext.Instance</c> is null before the application context exists,
		/// and that reads as "starting up" rather than passing for "running".
		/// </summary>
		private static string DescribeState()
		{
			var context = WpfOblaRoContext.Instance;
			return context is null
				? "starting up, no app context yet"
				: context.IsShuttingDown
					? "shutting down"
					: context.IsStartingUp
						? "starting up"
						: "running";
		}
	}
}
