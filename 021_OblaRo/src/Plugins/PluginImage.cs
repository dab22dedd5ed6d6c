namespace OblaRo.Plugins;

/// <summary>
/// A rendered picture handed to a script: its encoded bytes, pixel size and format
/// (<see cref="PluginImageOptions.FormatPng"/> or <see cref="PluginImageOptions.FormatJpeg"/>).
/// </summary>
public sealed record PluginImage(byte[] Bytes, int Width, int Height, string Format);
