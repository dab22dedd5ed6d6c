/*
 * Holds the list of license-file entries that are blocked from loading.
 */
using System.Collections.Generic;

namespace OblaRo.Licensing;

public class Blacklist
{
	public List<BlacklistEntry> Entries { get; set; } = new();
}
