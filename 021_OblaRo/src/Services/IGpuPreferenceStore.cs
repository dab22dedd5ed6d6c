namespace OblaRo.Services;

/// <summary>Application-level persistence of the GPU mode preference across runs.</summary>
public interface IGpuPreferenceStore
{
    // Resolution falls back to Auto when nothing has been chosen.
    GpuPreference Read();
    // TryWrite returns false when the preference does not persist, leaving the prior value in effect.
    bool TryWrite(GpuPreference preference);
}
