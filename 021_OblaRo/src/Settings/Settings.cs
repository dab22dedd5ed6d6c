/*
 * Implements CloneEmpty as a fresh instance built by the type's parameterless constructor.
 */
namespace OblaRo.Settings;

public abstract class Settings<TSelf> : SettingsBase<TSelf>
    where TSelf : Settings<TSelf>, new()
{
    public sealed override TSelf CloneEmpty() => new();
}
