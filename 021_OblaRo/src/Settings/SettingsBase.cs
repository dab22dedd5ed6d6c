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

    /// <summary>
    /// Settings compare through the overload with an optional tolerance, so a type can override either.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance) => IsEquivalent(other, (Tolerance?)tolerance);

    /// <summary>
    /// Compares every field; a null tolerance means the default one.
    /// </summary>
    public virtual bool IsEquivalent(object? other, Tolerance? tolerance) => base.IsEquivalent(other, tolerance ?? DefaultEquivalencyTolerance);
}
