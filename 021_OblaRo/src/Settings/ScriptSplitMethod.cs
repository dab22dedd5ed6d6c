/*
 * Script split choices: Default is zero, then SplitAll, then SplitOnAutoAdvance.
 */
namespace OblaRo.Settings;

public enum ScriptSplitMethod
{
    Default,

    SplitAll,

    SplitOnAutoAdvance,
}
