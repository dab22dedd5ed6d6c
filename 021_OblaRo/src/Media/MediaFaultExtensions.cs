using System.Collections.Generic;
using OblaRo.Graphics.Media;

namespace OblaRo.Media;

/// <summary>
/// Combines media faults raised by failed media sessions into the single exception
/// reported when content cannot be rendered.
/// </summary>
public static class MediaFaultExtensions
{
	/// <summary>
	/// Produces the exception reported for faulted media, classifying it as missing only when every fault is a missing source, so that a
	/// single failed source among usable ones still surfaces as a diagnosable media error.
	/// </summary>
	public static MediaException ToException(this IReadOnlyList<MediaFault> faults)
	{
		// An empty list is not treated as missing media. It yields a plain MediaException with no
		// details.
		bool allMissing = faults.Count > 0;
		var messages = new List<string>();
		foreach (MediaFault fault in faults)
		{
			allMissing &= fault.Kind is MediaFaultKind.Missing;
			// Repeated messages appear once, in the order they were first seen.
			if (messages.Contains(fault.Message) == false)
				messages.Add(fault.Message);
		}
		string details = string.Join(" ", messages);
		return allMissing
			? new MissingMediaException(details)
			: new MediaException("The media could not be rendered. " + details);
	}
}
