/*
 * Base for media info objects that copies Path and LoadTime between instances of the same concrete
 * type, including through the IMediaInfo interfaces.
 */
using System;
using OblaRo.Data;

namespace OblaRo.Media;

public abstract class MediaInfo<TSelf> : ConstructibleObject<TSelf>, IMediaInfo
	where TSelf : MediaInfo<TSelf>, new()
{
	public override void CopyTo(TSelf destination, bool deepCopy = false)
	{
		destination.Path = Path;
		destination.LoadTime = LoadTime;
	}

	IMediaInfo ICanClone<IMediaInfo>.Clone(bool deepCopy) => Clone(deepCopy);

	void ICanCopyTo<IMediaInfo>.CopyTo(IMediaInfo destination, bool deepCopy)
	{
		// A destination of any other concrete type is left unchanged, and no error is raised.
		if (destination is TSelf info)
			CopyTo(info, deepCopy);
	}

	#region Properties ------------------------------------------

	public string? Path { get; set; }
	public TimeSpan? LoadTime { get; set; }

	#endregion
}
