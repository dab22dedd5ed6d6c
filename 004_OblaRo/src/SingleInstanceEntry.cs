/*
 * Names four values as an enum; nothing here gives them behavior.
 */
namespace OblaRo;

public enum SingleInstanceEntry
{
    First,

    Answered,

    TookOver,

    TimedOut,
}
