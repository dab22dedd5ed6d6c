using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace OblaRo.Media.Timelines;

/// <summary>
/// The writing end of one pipe input of an ffmpeg session, created before ffmpeg starts so that its
/// open cannot race the listener: a named pipe on Windows, a FIFO at
/// <see cref="FFmpegPipe.InputPath"/> elsewhere. Disposing it removes the pipe.
/// </summary>
public sealed class FFmpegPipeServer : IDisposable
{
	private readonly string _path;
	private readonly NamedPipeServerStream _namedPipe;
	private Stream _stream;

	private FFmpegPipeServer(string path, NamedPipeServerStream namedPipe)
	{
		_path = path;
		_namedPipe = namedPipe;
	}

	public static FFmpegPipeServer Create(string pipeName)
	{
		var path = FFmpegPipe.InputPath(pipeName);
		if (OperatingSystem.IsWindows())
			return new FFmpegPipeServer(path, new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));

		// Read and write for the owner only (0600).
		if (mkfifo(path, 0x180) != 0)
			throw new IOException($"The pipe '{path}' could not be created (errno {Marshal.GetLastPInvokeError()}).");
		return new FFmpegPipeServer(path, null);
	}

	/// <summary>
	/// Waits until ffmpeg opens the pipe for reading, and answers the stream that feeds it.
	/// </summary>
	public async Task<Stream> ConnectAsync(CancellationToken cancellationToken)
	{
		if (_namedPipe is not null)
		{
			await _namedPipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
			return _stream = _namedPipe;
		}

		// Opening a FIFO for writing blocks until a reader opens it. A cancelled wait is released by
		// opening the FIFO here for reading and writing, which never blocks.
		using (cancellationToken.Register(() =>
		{
			try { new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1).Dispose(); }
			catch (IOException) { }
		}))
		{
			_stream = await Task.Run(() => new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1), CancellationToken.None).ConfigureAwait(false);
		}

		if (cancellationToken.IsCancellationRequested)
		{
			Disconnect();
			cancellationToken.ThrowIfCancellationRequested();
		}
		return _stream;
	}

	/// <summary>
	/// Closes the writing end, so ffmpeg reads the end of this input.
	/// </summary>
	public void Disconnect()
	{
		if (_namedPipe is not null)
		{
			try
			{
				if (_namedPipe.IsConnected)
					_namedPipe.Disconnect();
			}
			catch (ObjectDisposedException) { }
			return;
		}

		try { _stream?.Dispose(); }
		catch (IOException) { }
		_stream = null;
	}

	public void Dispose()
	{
		Disconnect();
		if (_namedPipe is not null)
			_namedPipe.Dispose();
		else
			File.Delete(_path);
	}

	[DllImport("libc", SetLastError = true)]
	private static extern int mkfifo(string path, uint mode);
}
