/*
 * Records one blocked license file by its path, content hash and time added.
 */
using System;

namespace OblaRo.Licensing;

public sealed record BlacklistEntry ( string Path, string Hash, DateTimeOffset AddedAt );
