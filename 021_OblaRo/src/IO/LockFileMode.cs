/*
 * Lock file access modes: exclusive for writing or shared for reading.
 */
namespace OblaRo.IO;

public enum LockFileMode
{
    WriteExclusive,
    ReadShared
}
