/*
 * Parses a RIFF/WAVE header to locate the format and data chunks, then keeps the file open to hand
 * out raw PCM slices by frame index. The constructor walks the chunk list until it has seen both
 * fmt and data and rejects anything that is not PCM. ReadFrames turns frame numbers into byte
 * offsets inside the data chunk and clamps the request to the data available.
 */
using System;
using System.IO;
using System.Text;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Tiny, dependency-free RIFF/WAVE PCM reader. "audio.wav" here is our own uncompressed temp
/// file, so there is no codec: exactly N bytes per frame×channel sample, and the simple
/// byte-exact slice math below is sufficient.
/// </summary>
internal sealed class WavReader : IDisposable
{
    private readonly FileStream _fs;
    private readonly long _dataOffset;
    /// <summary>
    /// Byte length of the data chunk as declared in its header. ReadFrames never reads beyond it.
    /// </summary>
    private readonly int _dataLengthBytes;

    public int SampleRate { get; }
    public int BitsPerSample { get; }
    public short Channels { get; }
    public bool IsPcm16Mono => Channels == 1 && BitsPerSample == 16;

    /// <summary>
    /// Data bytes divided by bytes per sample, channels and rate. For example, 320000 bytes of
    /// 16-bit mono at 16000 Hz is 160000 samples, which is 10 seconds.
    /// </summary>
    public double DurationSeconds =>
        (_dataLengthBytes / (BitsPerSample / 8.0)) / Channels / SampleRate;

    public WavReader(string path)
    {
        _fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var br = new BinaryReader(_fs, Encoding.ASCII, leaveOpen: true);

        if (new string(br.ReadChars(4)) != "RIFF")
        {
            throw new InvalidDataException("Not a RIFF file.");
        }

        // The RIFF size is not used. The chunk walk below stops at the real end of the stream
        // instead.
        br.ReadInt32(); // chunk size

        if (new string(br.ReadChars(4)) != "WAVE")
        {
            throw new InvalidDataException("Not a WAVE file.");
        }

        int audioFormat = -1;
        bool seenFmt = false;
        bool seenData = false;

        // Each chunk starts with a 4-character id and a 4-byte size, and nextChunk is where the
        // following header begins. Unknown chunks are skipped by jumping there.
        while (_fs.Position < _fs.Length)
        {
            string id = new string(br.ReadChars(4));
            int size = br.ReadInt32();
            long nextChunk = _fs.Position + size;

            if (id == "fmt ")
            {
                seenFmt = true;
                audioFormat = br.ReadInt16();
                Channels = br.ReadInt16();
                SampleRate = br.ReadInt32();
                br.ReadInt32(); //byteRate
                br.ReadInt16(); //blockAlign
                BitsPerSample = br.ReadInt16();
                // Jumping to nextChunk skips any extension bytes after the first 16 bytes of the
                // fmt chunk.
                _fs.Position = nextChunk;
            }
            else if (id == "data")
            {
                seenData = true;
                // The data chunk is not read here. Only its position and size are kept for
                // ReadFrames.
                _dataOffset = _fs.Position;
                _dataLengthBytes = size;
                _fs.Position = nextChunk;
            }
            else
            {
                _fs.Position = nextChunk;
            }

            // Stops as soon as both chunks are known, so trailing chunks are never parsed.
            if (seenFmt && seenData)
            {
                break;
            }
        }

        if (!seenFmt || !seenData)
        {
            throw new InvalidDataException("WAV missing fmt or data chunk.");
        }

        if (audioFormat != 1)
        {
            throw new InvalidDataException("WAV must be PCM.");
        }
    }

    /// <summary>Read frames [startFrame, startFrame+frameCount) as raw PCM bytes (no WAV header).</summary>
    public byte[] ReadFrames(int startFrame, int frameCount)
    {
        // A negative start is clamped to the first frame rather than rejected.
        if (startFrame < 0)
        {
            startFrame = 0;
        }

        // For example, 16-bit stereo gives 2 × 2 = 4 bytes per frame, so startFrame 100 begins 400
        // bytes into the data.
        int bytesPerFrame = BitsPerSample / 8 * Channels;
        long byteOffset = _dataOffset + (long)startFrame * bytesPerFrame;

        // A start at or past the end of the data returns an empty array instead of throwing.
        if (byteOffset >= _dataOffset + _dataLengthBytes)
        {
            return Array.Empty<byte>();
        }

        long availableFrames = (_dataLengthBytes - (byteOffset - _dataOffset)) / bytesPerFrame;
        // The count is limited to the frames left in the data chunk, and a negative frameCount
        // becomes zero.
        int countFrames = (int)Math.Max(0, Math.Min(frameCount, availableFrames));
        byte[] buffer = new byte[countFrames * bytesPerFrame];

        _fs.Position = byteOffset;
        int actual = _fs.Read(buffer, 0, buffer.Length);

        // A short read from the stream shrinks the buffer, so the returned length is always the
        // bytes actually read.
        if (actual < buffer.Length)
        {
            Array.Resize(ref buffer, actual);
        }

        return buffer;
    }

    public void Dispose()
    {
        // Closes the stream that was opened in the constructor and used by every ReadFrames call.
        _fs.Dispose();
    }
}
