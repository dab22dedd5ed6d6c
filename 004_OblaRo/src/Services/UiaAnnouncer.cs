using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.ViewModels.Presentation;
using Window = System.Windows.Window;

namespace OblaRo.Services
{
	using Application = System.Windows.Application;

	/// <summary>A message to be spoken by the screen reader, and how urgent it is.</summary>
	internal readonly record struct Announcement(string Text, AnnouncementPriority Priority);

    /// <summary>
/// Speaks messages to the person through the screen reader, as UI Automation
/// notifications raised on the active window.
/// </summary>
	public sealed class UiaAnnouncer
	{
		/// <summary>
		/// How soon the same text may be raised again at <see cref="AnnouncementPriority.Normal"/>
		/// priority. Announcements at other priorities are never suppressed.
		/// </summary>
		private static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(1.5);

		/// <summary>
		/// The process's announcer, or <see langword="null"/> before
		/// <see cref="Start(IMessenger)"/> runs.
		/// </summary>
		private static UiaAnnouncer? _current;

		private readonly Func<bool> _isAnyoneListening;

		private readonly Action<Announcement> _raise;

		private readonly Func<DateTime> _now;

		/// <summary>The text most recently raised.</summary>
		private string? _lastText;

		/// <summary>When <see cref="_lastText"/> was raised.</summary>
		private DateTime _lastTime;

		private readonly object _sync = new();

		internal UiaAnnouncer(
			Func<bool>          isAnyoneListening,
			Action<Announcement> raise,
			Func<DateTime>?     now                 = null)
		{
			_isAnyoneListening = isAnyoneListening;
			_raise = raise;
			_now = now ?? (() => DateTime.UtcNow);
		}

		/// <summary>
		/// Creates the process's announcer and attaches it to <paramref name="messenger"/>;
		/// later calls do nothing.
		/// </summary>
		public static void Start(IMessenger messenger)
		{
			// An announcer may be built and then thrown away when another call has already won the
			// race below.
			var announcer = new UiaAnnouncer(
				isAnyoneListening: IsAnyoneListening,
				raise: RaiseOnUiThread);
			// Only the first announcer to be stored is attached, so messages are never spoken
			// twice through two announcers.
			if (Interlocked.CompareExchange(ref _current, announcer, null) is null)
			{
				announcer.Attach(messenger);
			}
		}

		/// <summary>
		/// Announces <paramref name="text"/> through the process's announcer, if one has
		/// been started.
		/// </summary>
		public static void Say(string text, AnnouncementPriority priority = AnnouncementPriority.Normal)
		{
			_current?.Announce(text, priority);
		}

		/// <summary>
		/// Announces notifications, announcement requests and presentation mode changes
		/// sent through <paramref name="messenger"/>.
		/// </summary>
		internal void Attach(IMessenger messenger)
		{
			messenger.Register<NotificationMessage>(this, (_, m) => Announce(
				m.Message, m.IsError ? AnnouncementPriority.High : AnnouncementPriority.Normal));
			messenger.Register<AnnouncementMessage>(this, (_, m) => Announce(m.Text, m.Priority));
			// Mode changes are Low priority, so they are never suppressed by the repeat window and
			// are queued rather than replaced.
			messenger.Register<PresentationModeChangedMessage>(this, (_, m, _) =>
			{
				Announce(Describe(m.CurrentMode, m.PreviousMode), AnnouncementPriority.Low);
				return Task.CompletedTask;
			});
		}

		/// <summary>
		/// Raises <paramref name="text"/> when a screen reader is listening, and returns what
		/// was raised, or <see langword="null"/> when the text was empty, nobody was
		/// listening, or the same text was raised at normal priority within the repeat window.
		/// </summary>
		internal Announcement? Announce(string text, AnnouncementPriority priority)
		{
			// Cleaning first makes texts differing only in white space count as the same for the
			// repeat check; e.g. "Saved  \n" and "Saved" both become "Saved".
			text = Clean(text);
			// With no screen reader listening nothing is recorded, so text said while nobody
			// listens does not suppress the first announcement after one starts.
			if (text.Length == 0 || !_isAnyoneListening())
			{
				return null;
			}

			// Announce is reached from messenger callbacks and Say on any thread; the check and
			// the update of the last text must happen together.
			lock (_sync)
			{
				var time = _now();
				// The same text at normal priority is not repeated within the window.
				if (priority == AnnouncementPriority.Normal
					&& text == _lastText
					&& time - _lastTime < RepeatWindow)
				{
					return null;
				}

				// Every raised text resets the window, including High and Low ones, so a normal
				// repeat within 1.5 s of any of them is dropped.
				_lastText = text;
				_lastTime = time;
			}

			var announcement = new Announcement(text, priority);
			// Raising happens outside the lock so a slow raise never holds other callers.
			_raise(announcement);
			return announcement;
		}

		/// <summary>
		/// The words spoken when the presentation mode changes; empty when nothing was
		/// presenting and nothing is.
		/// </summary>
		internal static string Describe(PresentationMode current, PresentationMode previous) =>
			current switch
			{
				PresentationMode.OffAir => "Presenting off-air",
				PresentationMode.OnAir  => "Presenting on-air",
				_                       => previous != PresentationMode.None ? "Presentation stopped" : string.Empty,
			};

		/// <summary>
		/// Collapses every run of white space in <paramref name="text"/> to a single space.
		/// </summary>
		internal static string Clean(string text) =>
			string.IsNullOrWhiteSpace(text)
				? string.Empty
				: string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

		private static bool IsAnyoneListening() =>
			AutomationPeer.ListenerExists(AutomationEvents.Notification);

		/// <summary>
		/// Raises <paramref name="announcement"/> on the application's dispatcher, unless it
		/// is gone or shutting down.
		/// </summary>
		private static void RaiseOnUiThread(Announcement announcement)
		{
			var dispatcher = Application.Current?.Dispatcher;
			// Queuing onto a dispatcher that is shutting down would never run, so the announcement
			// is dropped.
			if (dispatcher is null || dispatcher.HasShutdownStarted)
			{
				return;
			}

			dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					Raise(announcement);
				}
				catch (Exception ex)
				{
					Log.Warning("Could not raise a UI Automation notification.", LogAspect.Ui, ex.ToString());
				}
			}));
		}

		/// <summary>
		/// Raises the notification on the active window, or on the main window when none
		/// is active.
		/// </summary>
		private static void Raise(Announcement announcement)
		{
			var application = Application.Current;
			Window? window = application?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
				?? application?.MainWindow;
			if (window is null)
			{
				return;
			}

			// A window with no peer yet gets one created, so the first announcement is not lost.
			var peer = UIElementAutomationPeer.FromElement(window) ?? UIElementAutomationPeer.CreatePeerForElement(window);
			var (kind, processing) = Map(announcement.Priority);
			// The activity id names the priority, e.g. "OblaRo.High".
			peer?.RaiseNotificationEvent(kind, processing, announcement.Text, "OblaRo." + announcement.Priority);
		}

		/// <summary>
		/// Maps an announcement priority onto UI Automation's notification kind and processing.
		/// </summary>
		internal static (AutomationNotificationKind Kind, AutomationNotificationProcessing Processing) Map(AnnouncementPriority priority) =>
			priority switch
			{
				AnnouncementPriority.Low    => (AutomationNotificationKind.Other, AutomationNotificationProcessing.All),
				AnnouncementPriority.High   => (AutomationNotificationKind.ActionAborted, AutomationNotificationProcessing.ImportantAll),
				_                           => (AutomationNotificationKind.Other, AutomationNotificationProcessing.MostRecent),
			};
	}
}
