using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using Task = System.Threading.Tasks.Task;

namespace OblaRo.Commands;

/// <summary>
/// A <see cref="IRegisterMediaParameter"/> base implementation.
/// </summary>
/// <seealso cref="IRegisterMediaParameter" />
public class RegisterMediaParameter : IRegisterMediaParameter
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RegisterMediaParameter"/> class.
    /// </summary>
    public RegisterMediaParameter() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="RegisterMediaParameter"/> class.
    /// </summary>
    /// <param name="paths">The paths.</param>
    public RegisterMediaParameter(IReadOnlyArray<string> paths)
    {
        // Only the paths are set here. AddToDestinationNotebook stays null until assigned, despite
        // its non-null type. AddToDestinationAtIndex defaults to 0, and CreateNotebooks defaults
        // to false.
        this.Paths = paths;
    }

    /// <inheritdoc />
    public IReadOnlyArray<string> Paths { get; set; } = null!;

    /// <inheritdoc />
    public Notebook AddToDestinationNotebook { get; set; } = null!;

    /// <inheritdoc />
    public int AddToDestinationAtIndex { get; set; }

    /// <inheritdoc />
    public bool CreateNotebooks { get; set; }
}
