namespace OblaRo.Plugins;

// Observed lifecycle of one installed extension.
public enum PluginState
{
    /// <summary>
    /// Only an Enabled extension is meant to run; the other states each name a different reason it
    /// does not.
    /// </summary>
    Enabled,
    Disabled,       // the user turned it off
    AutoDisabled,   // the app turned it off after a crash
    Invalid,        // no usable manifest
    Blocked,        // the blocklist (from the update manifest) says do not run it
}
