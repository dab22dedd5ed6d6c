/*
 * Lock file lifecycle states; None is the first member and therefore the default.
 */
namespace OblaRo.IO;

public enum LockFileState
{
    None,
    Acquiring,
    Acquired,
    Releasing
}
