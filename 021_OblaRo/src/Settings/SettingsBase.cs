using OblaRo.Data;

namespace OblaRo.Settings;

/// <summary>
/// Every settings type is tagged SettingsBasedType for the serialization base.
/// </summary>
public abstract class SettingsBase<TSelf> : SerializableBase<TSelf>
    where TSelf : SettingsBase<TSelf>
{
    protected SettingsBase() : base( DataObjectType.SettingsBasedType ) { }

    public abstract void SetDefaults();
}
