/*
 * Internal states of a repository lock: none, acquiring, acquired, releasing.
 */
namespace OblaRo.Data;

internal enum RepositoryLockState
{
    None,
    Acquiring,
    Acquired,
    Releasing,
}
