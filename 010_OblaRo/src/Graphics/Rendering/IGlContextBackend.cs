namespace OblaRo.Graphics.Rendering;

using System;
using Silk.NET.OpenGL;

/// <summary>
/// OpenGL context backend interface for platform-specific context creation.
/// </summary>
internal interface IGlContextBackend : IDisposable
{
    /// <summary>
    /// Gets the backend identifier.
    /// </summary>
    GlBackend Backend { get; }

    /// <summary>
    /// Creates the OpenGL context.
    /// </summary>
    void Create();

    /// <summary>
    /// Makes the existing context current on the caller thread.
    /// </summary>
    void MakeCurrent();

    /// <summary>
    /// Resolves an OpenGL entry point for the active backend.
    /// </summary>
    /// <param name="name">OpenGL function name to resolve.</param>
    /// <returns>The function pointer.</returns>
    nint GetProcAddress(string name);

    /// <summary>
    /// Checks whether the active context reports support for an extension.
    /// </summary>
    /// <param name="gl">The GL instance associated with the active context.</param>
    /// <param name="name">Extension name to check.</param>
    /// <returns>True when the extension is reported as supported.</returns>
    bool IsExtensionSupported(GL gl, string name);

    /// <summary>
    /// Produces a short description for logs and diagnostics.
    /// </summary>
    /// <returns>Human-readable backend information.</returns>
    string Describe();
}
