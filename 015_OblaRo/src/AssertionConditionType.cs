/*
 * Names four conditions, numbered zero to three: true, false, null, not null.
 */
namespace OblaRo;

public enum AssertionConditionType
{
    IS_TRUE = 0,
    IS_FALSE = 1,
    IS_NULL = 2,
    IS_NOT_NULL = 3
}
