/*
 * Defines a concrete audiovisual media record and its generic abstract base, which forwards a
 * media type and data context to L1MediaWithFile.
 */
namespace OblaRo.Models;

using global::System;
using global::System.ComponentModel;
using global::System.Diagnostics;
using global::System.IO;
using global::System.Linq;
using global::System.Runtime.CompilerServices;
using OblaRo.Data;
using OblaRo.Media;

/// <summary>
/// Closes the generic base with itself as TSelf, MediaAttributes as attributes and
/// AudiovisualSegment as child type.
/// </summary>
public class Audiovisual : AudiovisualBase<Audiovisual, MediaAttributes, AudiovisualSegment>
{
    #region Constructor(s)

    /// <summary>
    /// Always passes MediaType.Audiovisual, for audio and video files alike.
    /// </summary>
    public Audiovisual(IDataContext dataContext) : base(MediaType.Audiovisual, dataContext)
    {
    }

    #endregion
}

/// <summary>
/// TSelf must derive from this class, TAttr needs a parameterless constructor, and TChild must be a
/// reference type implementing IL2Media.
/// </summary>
public abstract class AudiovisualBase<TSelf, TAttr, TChild>
    : L1MediaWithFile<TSelf, TAttr, TChild>,
      IAudiovisualRecord
    where TSelf   : AudiovisualBase<TSelf, TAttr, TChild>
    where TAttr   : MediaAttributes<TAttr>, new()
    where TChild  : class, IL2Media
{
    #region Constructor(s)

    /// <summary>
    /// Protected, so only subclasses choose the media type.
    /// </summary>
    protected AudiovisualBase(MediaType mediaType, IDataContext dataContext)
        : base(mediaType, dataContext) { }

    #endregion
}
