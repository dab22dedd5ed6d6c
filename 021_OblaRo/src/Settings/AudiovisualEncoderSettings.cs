/*
 * Holds encoder settings: a hardware device picked from an option list, a list of encoding
 * profiles, and the name of the selected profile. Every list assigned to Profiles goes through
 * Clean, which drops null or invalid entries and later entries whose name repeats, and falls back
 * to the built-in profiles when none survive. SelectedProfile looks up the stored name in the
 * current list, so both Profiles and SelectedProfileName raise a change for it. The constructor
 * runs SetDefaults, which loads the profiles before it selects a name and a single "Default"
 * hardware option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media.Timelines;

namespace OblaRo.Settings;

public class AudiovisualEncoderSettings : SettingsBase<AudiovisualEncoderSettings>
{
    public Options<string> HardwareDeviceOptions { get; } = [];
    private string? _hardwareDevice;

    /// <summary>
    /// Empty until the constructor's SetDefaults replaces it through ResetProfiles.
    /// </summary>
    IReadOnlyArray<EncodingProfile> _profiles = ReadOnlyArray<EncodingProfile>.Empty;
    private string? _selectedProfileName;

    public AudiovisualEncoderSettings()
    {
        SetDefaults();
    }

    public virtual bool Validate(IFileManager fileManager)
    {
        return true;
    }

    public override AudiovisualEncoderSettings CloneEmpty()
    {
        return new AudiovisualEncoderSettings();
    }

    public override void SetDefaults()
    {
        ResetProfiles();
        // The profiles are loaded first, so the SelectedProfile change raised here looks up the
        // name in the built-in list and not in the empty initial array.
        SelectedProfileName = EncodingProfile.Default.Name;

        var hardware = new[] { Option.Create("Default", "default") };
        HardwareDeviceOptions.SetItems(hardware);
        // With the one option created above, this sets HardwareDevice to "default".
        HardwareDevice = HardwareDeviceOptions.FirstOrDefault()?.Value;
    }

    /// <summary>
    /// Profiles is set through its setter, so the destination runs Clean again. The name is copied
    /// afterwards, so the destination's SelectedProfile is looked up in the copied list.
    /// </summary>
    public override void CopyTo(AudiovisualEncoderSettings destination, bool deepCopy = false)
    {
        destination.HardwareDeviceOptions.SetItems(HardwareDeviceOptions.ReadOnly);
        destination.HardwareDevice = HardwareDevice;
        destination.Profiles = Profiles;
        destination.SelectedProfileName = SelectedProfileName;
    }

    /// <summary>
    /// The hardware option lists are not compared. Profiles must match in order and element by
    /// element, so the same profiles in a different order are not equivalent.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not AudiovisualEncoderSettings value)
        {
            return false;
        }

        if (value.HardwareDevice != HardwareDevice)
        {
            return false;
        }

        if (value.SelectedProfileName != SelectedProfileName)
        {
            return false;
        }

        if (!value.Profiles.SequenceEqual(Profiles))
        {
            return false;
        }

        return true;
    }

    public string? HardwareDevice
    {
        get => _hardwareDevice;
        set => Notifier.SetProperty(ref _hardwareDevice, value);
    }

    public IReadOnlyArray<EncodingProfile> Profiles
    {
        get => _profiles;
        set
        {
            var profiles = Clean(value);
            // Both notifications are raised only when the stored array actually changed.
            // SelectedProfile is included because a new list can change what the current name
            // finds, or change the first-profile fallback.
            if (Notifier.SetProperty(ref _profiles, profiles, out _))
            {
                OnPropertyChanged(nameof(Profiles));
                OnPropertyChanged(nameof(SelectedProfile));
            }
        }
    }

    public void ResetProfiles()
    {
        Profiles = EncodingProfile.BuiltIn.ToReadOnly();
    }

    /// <summary>
    /// Order matters: the built-in profiles in a different order report false.
    /// </summary>
    public bool IsDefaultProfiles => Profiles.SequenceEqual(EncodingProfile.BuiltIn);

    public string? SelectedProfileName
    {
        get => _selectedProfileName;
        set
        {
            if (Notifier.SetProperty(ref _selectedProfileName, value, out _))
            {
                OnPropertyChanged(nameof(SelectedProfileName));
                OnPropertyChanged(nameof(SelectedProfile));
            }
        }
    }

    /// <summary>
    /// When the name is null, empty or not in the list, this returns the first profile; for
    /// example, the name "X" with the profiles [A, B] gives A.
    /// </summary>
    public EncodingProfile SelectedProfile => TryFindProfile(SelectedProfileName, out var result) ? result : Profiles[0];

    /// <summary>
    /// Matching is ordinal and case-sensitive, and the first match wins. A null or empty name never
    /// matches, even if a profile has that name.
    /// </summary>
    public bool TryFindProfile(string? name, out EncodingProfile profile)
    {
        if (!string.IsNullOrEmpty(name))
        {
            foreach (var item in Profiles)
            {
                if (!string.Equals(item.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }

                profile = item;
                return true;
            }
        }

        // On failure the out value is null despite its non-nullable type, so callers must check
        // the return value before using it.
        profile = null!;
        return false;
    }

    /// <summary>
    /// Example: [A, null, B (fails TryValidate), A2 (named like A)] gives [A]. A null or empty
    /// input, or one where nothing is valid, gives the built-in profiles.
    /// </summary>
    private static IReadOnlyArray<EncodingProfile> Clean(IReadOnlyArray<EncodingProfile> profiles)
    {
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        var valid = new List<EncodingProfile>(profiles?.Count ?? 0);
        if (profiles is not null)
        {
            foreach (var profile in profiles)
            {
                if (profile == null || !profile.TryValidate(out _))
                {
                    continue;
                }

                // HashSet.Add returns false for a name already seen, so the first profile with a
                // given name is kept.
                if (seenNames.Add(profile.Name))
                {
                    valid.Add(profile);
                }
            }
        }

        if (valid.Count == 0)
        {
            return EncodingProfile.BuiltIn.ToReadOnly();
        }

        return valid.AsReadOnlyArray();
    }
}
