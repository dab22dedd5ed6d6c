/*
 * Bit flags for publishing limits; AdmittedOnly equals the single Admitted bit.
 */
namespace OblaRo.Settings;

[Flags]
public enum PublishRestrictions
{
    None = 0,
    Flag_Admitted = 1 << 0,
    AdmittedOnly = Flag_Admitted
}
