using System;
using System.Windows;
using System.Windows.Threading;

namespace OblaRo.Windows.Controls;

/// <summary>
///   Describes a native WPF window.
/// </summary>
public interface IWpfWindow
{
	/// <summary>
	///   Gets the window's <see cref="System.Windows.Threading.Dispatcher"/>.
	/// </summary>
	Dispatcher Dispatcher { get; }

	/// <summary>
	///   Gets the window's native handle.
	/// </summary>
	IntPtr Hwnd { get; }

	double Left { get; set; }
	double Top { get; set; }
	double Width { get; set; }
	double Height { get; set; }
	WindowState WindowState { get; set; }
	ResizeMode ResizeMode { get; set; }

	void Close();
}
