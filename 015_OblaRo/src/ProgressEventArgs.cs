/*
 * Carries progress as a completed amount and a total, with an optional message. It lets a handler
 * cancel when the args were created cancelable. Equivalence compares all of these values.
 */
namespace OblaRo;

public class ProgressEventArgs : EventArgs, IEquivalence
{
    private bool _isCancelled;

    /// <summary>
    /// The fraction is scaled onto a total of 100, so PercentComplete returns it unchanged: 0.25
    /// becomes 25 of 100 and reads back as 0.25. A total of zero makes PercentComplete 0.
    /// </summary>
    public ProgressEventArgs(float percentComplete, string? message = null, bool isCancelable = false)
        : this(percentComplete * 100, 100, message, isCancelable)
    {
    }

    public ProgressEventArgs(float completed, float total, string? message = null, bool isCancelable = false)
    {
        this.Completed = completed;
        this.Total = total;
        this.IsCancelable = isCancelable;

        this.Message = message;
    }

    public float PercentComplete => Total != 0 ? Completed / Total : 0;

    public float Completed { get; }

    public float Total { get; }

    public string? Message { get; }

    public bool IsCancelled
    {
        get => _isCancelled;
        set
        {
            // Setting the flag is only allowed when the args were created cancelable.
            Guard.IsTrue(IsCancelable);
            _isCancelled = value;
        }
    }

    public bool IsCancelable { get; }

    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.DefaultOffset);

    public virtual bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not ProgressEventArgs a)
            return false;

        return Message == a.Message
            && Completed.IsEquivalent(a.Completed)
            && Total.IsEquivalent(a.Total)
            && IsCancelable == a.IsCancelable
            && IsCancelled == a.IsCancelled;
    }

}
