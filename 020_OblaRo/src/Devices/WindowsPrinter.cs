/*
 * Wraps one PrintQueue and reads each status property from it when asked. Refresh re-reads the
 * queue on a worker thread and then announces the two properties that depend on it.
 */
using System.Printing;

namespace OblaRo.Devices;

/// <summary>
/// A print queue of the Windows print system; <see cref="Refresh"/> reads its state again.
/// </summary>
[ServiceRegistration(typeof(IWindowsPrinter))]
public class WindowsPrinter : ObservableObject, IWindowsPrinter
{
	public WindowsPrinter(PrintQueue printQueue, bool isDefault)
	{
		PrintQueue = printQueue;
		IsDefault = isDefault;
	}

	public PrintQueue PrintQueue { get; }

	/// <summary>
	/// Runs on the thread pool, so the change notifications are raised off the calling thread.
	/// </summary>
	public Task Refresh() => Task.Run(() =>
	{
		PrintQueue.Refresh();
		OnPropertyChanged(nameof(Status));
		OnPropertyChanged(nameof(IsReady));
	});

	public string Name => PrintQueue.FullName;

	public string Status => PrintQueue.QueueStatus.ToString();

	public bool IsDefault { get; }

	/// <summary>
	/// Any one fault flag makes the printer not ready.
	/// </summary>
	public bool IsReady => !(PrintQueue.IsOffline || PrintQueue.IsInError || PrintQueue.IsOutOfPaper || PrintQueue.IsPaused || PrintQueue.IsNotAvailable);

	public bool IsShared => PrintQueue.IsShared;

	public string Hostname => PrintQueue.HostingPrintServer?.Name ?? string.Empty;
}
