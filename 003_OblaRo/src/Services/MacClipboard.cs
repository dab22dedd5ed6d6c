/*
 * Implements the clipboard on the macOS pasteboard through NSPasteboardInterop. Reads and writes
 * run on the main-thread dispatcher from OblaRoContext, and a rejected write throws
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Interop;
using OblaRo.Media;

namespace OblaRo.Services;

/// <summary>
/// macOS clipboard service using NSPasteboard.
/// </summary>
[ServiceRegistration(CreationPolicy.SingleInstance, new[] { typeof(IClipboard) })]
public class MacClipboard : Clipboard
{
	public MacClipboard(IClipboardSerializer serializer, Lazy<IOblaRoContext> oblaRoContext)
	  : base(serializer, oblaRoContext)
	{
	}

	public override Task<ClipboardResult<string>> GetText()
	{
		return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			var text = NSPasteboardInterop.GetString();
			// A null string means there is no text on the pasteboard, and it is reported as an
			// unsuccessful result rather than an empty string.
			return text is not null ? new ClipboardResult<string>(true, text) : new ClipboardResult<string>(false);
		});
	}

	// Queried directly on the calling thread, unlike the dispatched reads and writes.
	public override bool HasText => NSPasteboardInterop.HasString();

	public override Task Set(Raster image)
	{
		// Only PNG is placed on the pasteboard; other encodings are ignored.
		return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			if (image.Encoding != RasterEncoding.Png)
				return;

			// Rewinding lets a stream that was already read be copied from the start; a stream
			// that cannot seek is copied from its current position.
			if (image.Stream.CanSeek)
				image.Stream.Position = 0;

			using var buffer = new MemoryStream();
			image.Stream.CopyTo(buffer);

			if (!NSPasteboardInterop.SetPng(buffer.ToArray()))
				throw new InvalidOperationException("Failed to write the image to the pasteboard.");
		});
	}

	protected override Task SetTextInternal(string? value)
		=> OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			// Null is written as an empty string instead of failing.
			if (!NSPasteboardInterop.SetString(value ?? string.Empty))
				throw new InvalidOperationException("Failed to write the text to the pasteboard.");
		});
}
