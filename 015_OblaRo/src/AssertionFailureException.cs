/*
 * Defines an exception that stores the text of a failed assertion in Assertion, alongside the
 * usual message. The shorter constructors pass a default message or an empty assertion to the
 * two-argument constructor. ToString builds a multi-line report from the type name, message,
 * assertion, inner exception and stack trace.
 */
namespace OblaRo;

public class AssertionFailureException : Exception
{
    public AssertionFailureException(string assertion, string message)
        : base(message)
    {
        Assertion = assertion;
    }

    public AssertionFailureException(string assertion)
        : this(assertion, "Assertion failed.") {}

    public AssertionFailureException()
        : this(string.Empty, "An assertion failed.") {}

    // -
    // Methods
    // -

    public override string ToString()
    {
        var n = Environment.NewLine;

        string text = nameof(AssertionFailureException);
        string? message = Message;
        Exception? innerException = InnerException;

        if (!string.IsNullOrEmpty(message))
            text += ": " + message;

        // This line is written even when Assertion is empty, as the parameterless constructor
        // leaves it.
        text += n + "Assertion: " + Assertion + n;

        if (innerException != null)
            text += " ---> " + innerException + n + "   --- End of inner exception stack trace ---";

        string? stackTrace = StackTrace;

        // StackTrace is null until the exception has been thrown, so for an unthrown instance the
        // report ends here.
        if (stackTrace != null)
            text += n + stackTrace;

        return text;
    }

    // -
    // Properties
    // -

    public string Assertion { get; }
}
