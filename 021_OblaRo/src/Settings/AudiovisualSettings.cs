/*
 * Combines playback-control settings with nested player, encoder and probe settings. The playback
 * settings cover seek intervals, a position refresh period, fast and slow rate lists for each
 * direction, step sizes, cue stepping and presentation flags. Every property setter goes through
 * Notifier.SetProperty. SetDefaults assigns the shared static rate arrays and fixed times but
 * leaves the nested objects alone. IsEquivalent and CopyTo cover different sets of values:
 * IsEquivalent compares every value of this class but, among the nested settings, only the
 * encoder's hardware device. CopyTo copies every value of this class and hands each nested object
 * to its own CopyTo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OblaRo.Extensions;
using OblaRo.Data;
using OblaRo.Collections;

namespace OblaRo.Settings;

public class AudiovisualSettings : Settings<AudiovisualSettings>
{
    private TimeSpan _stepSmall;
    private TimeSpan _stepMedium;
    private TimeSpan _stepLarge;
    private TimeSpan _cueStep;
    private bool _resumePlaybackAfterCueStep;

    /// <summary>
    /// SetDefaults gives these same instances to every settings object. The reverse fast rates
    /// start at 1.0, while the forward fast rates start at 1.25.
    /// </summary>
    static readonly IReadOnlyArray<float> DefaultFastForwardRates = ReadOnlyArray.AsReadOnlyArray(new[] { 1.25f, 1.5f, 1.75f, 2.0f, 3.0f });
    static readonly IReadOnlyArray<float> DefaultFastReverseRates = ReadOnlyArray.AsReadOnlyArray(new[] { 1.0f, 1.25f, 1.5f, 1.75f, 2.0f, 3.0f });
    static readonly IReadOnlyArray<float> DefaultSlowForwardRates = ReadOnlyArray.AsReadOnlyArray(new[] { 0.1f, 0.25f, 0.5f, 0.75f });
    static readonly IReadOnlyArray<float> DefaultSlowReverseRates = ReadOnlyArray.AsReadOnlyArray(new[] { 0.1f, 0.25f, 0.5f, 0.75f });

    /// <summary>
    /// These stay empty until SetDefaults or CopyTo assigns them.
    /// </summary>
    IReadOnlyArray<float> _fastForwardRates = ReadOnlyArray<float>.Empty;
    IReadOnlyArray<float> _fastReverseRates = ReadOnlyArray<float>.Empty;
    IReadOnlyArray<float> _slowForwardRates = ReadOnlyArray<float>.Empty;
    IReadOnlyArray<float> _slowReverseRates = ReadOnlyArray<float>.Empty;

    private TimeSpan _continuousSeekForwardInterval;
    private TimeSpan _continuousSeekReverseInterval;
    private TimeSpan _positionRefreshInterval;
    private bool _beginPlaybackWhenPresenting;
    private bool _blankScreenWhenPresentedDesignationCompletes;

    /// <summary>
    /// The nested objects are created once and cannot be replaced. CopyTo writes into the
    /// destination's existing instances. The player and encoder set their own defaults when
    /// constructed.
    /// </summary>
    public AudiovisualPlayerSettings Player { get; } = new();
    public AudiovisualEncoderSettings Encoder { get; } = new();
    public AudiovisualProbeSettings Probe { get; } = new();

    public TimeSpan ContinuousSeekForwardInterval { get => _continuousSeekForwardInterval; set => Notifier.SetProperty(ref _continuousSeekForwardInterval, value); }
    public TimeSpan ContinuousSeekReverseInterval { get => _continuousSeekReverseInterval; set => Notifier.SetProperty(ref _continuousSeekReverseInterval, value); }
    public TimeSpan PositionRefreshInterval { get => _positionRefreshInterval; set => Notifier.SetProperty(ref _positionRefreshInterval, value); }
    public IReadOnlyArray<float> FastForwardRates { get => _fastForwardRates; set => Notifier.SetProperty(ref _fastForwardRates, value); }
    public IReadOnlyArray<float> FastReverseRates { get => _fastReverseRates; set => Notifier.SetProperty(ref _fastReverseRates, value); }
    public IReadOnlyArray<float> SlowForwardRates { get => _slowForwardRates; set => Notifier.SetProperty(ref _slowForwardRates, value); }
    public IReadOnlyArray<float> SlowReverseRates { get => _slowReverseRates; set => Notifier.SetProperty(ref _slowReverseRates, value); }

    public TimeSpan StepSmall { get => _stepSmall; set => Notifier.SetProperty(ref _stepSmall, value); }
    public TimeSpan StepMedium { get => _stepMedium; set => Notifier.SetProperty(ref _stepMedium, value); }
    public TimeSpan StepLarge { get => _stepLarge; set => Notifier.SetProperty(ref _stepLarge, value); }
    public TimeSpan CueStep { get => _cueStep; set => Notifier.SetProperty(ref _cueStep, value); }
    public bool ResumePlaybackAfterCueStep { get => _resumePlaybackAfterCueStep; set => Notifier.SetProperty(ref _resumePlaybackAfterCueStep, value); }

    public bool BeginPlaybackWhenPresenting { get => _beginPlaybackWhenPresenting; set => Notifier.SetProperty(ref _beginPlaybackWhenPresenting, value); }
    public bool BlankScreenWhenPresentedDesignationCompletes { get => _blankScreenWhenPresentedDesignationCompletes; set => Notifier.SetProperty(ref _blankScreenWhenPresentedDesignationCompletes, value); }

    public override void SetDefaults()
    {
        // The reverse interval (225 ms) is longer than the forward interval (125 ms).
        ContinuousSeekForwardInterval = TimeSpan.FromMilliseconds(125);
        ContinuousSeekReverseInterval = TimeSpan.FromMilliseconds(225);
        FastForwardRates = DefaultFastForwardRates;
        FastReverseRates = DefaultFastReverseRates;
        SlowForwardRates = DefaultSlowForwardRates;
        SlowReverseRates = DefaultSlowReverseRates;
        // 0.05 s is 50 ms, the smallest of the three steps; the others are 1 s and 5 s.
        StepSmall = TimeSpan.FromSeconds(0.05);
        StepMedium = TimeSpan.FromSeconds(1);
        StepLarge = TimeSpan.FromSeconds(5);
        // 20 ms gives about 50 position refreshes per second.
        PositionRefreshInterval = TimeSpan.FromMilliseconds(20);
        BeginPlaybackWhenPresenting = true;
        CueStep = TimeSpan.FromSeconds(5);
        ResumePlaybackAfterCueStep = true;
        BlankScreenWhenPresentedDesignationCompletes = false;
    }

    /// <summary>
    /// Apart from the encoder's HardwareDevice, the nested Player, Encoder and Probe values are not
    /// compared, so two objects that differ only in those values are reported equivalent.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not AudiovisualSettings value)
        {
            return false;
        }

        // The TimeSpan values are compared with the IsEquivalent extension, not with ==. The
        // tolerance argument is not passed to it.
        if (!value.ContinuousSeekReverseInterval.IsEquivalent(ContinuousSeekReverseInterval))
        {
            return false;
        }

        if (!value.ContinuousSeekForwardInterval.IsEquivalent(ContinuousSeekForwardInterval))
        {
            return false;
        }

        if (!value.PositionRefreshInterval.IsEquivalent(PositionRefreshInterval))
        {
            return false;
        }

        // Each rate list is compared with the corresponding list on the other object as a
        // sequence, so order counts as well as the values.
        if (!value.FastForwardRates.IsSequenceEquivalent(FastForwardRates))
        {
            return false;
        }

        if (!value.FastReverseRates.IsSequenceEquivalent(FastReverseRates))
        {
            return false;
        }

        if (!value.SlowForwardRates.IsSequenceEquivalent(SlowForwardRates))
        {
            return false;
        }

        if (!value.SlowReverseRates.IsSequenceEquivalent(SlowReverseRates))
        {
            return false;
        }

        if (!value.StepSmall.IsEquivalent(StepSmall))
        {
            return false;
        }

        if (!value.StepMedium.IsEquivalent(StepMedium))
        {
            return false;
        }

        if (!value.StepLarge.IsEquivalent(StepLarge))
        {
            return false;
        }

        if (!value.CueStep.IsEquivalent(CueStep))
        {
            return false;
        }

        // The boolean flags are compared exactly.
        if (value.ResumePlaybackAfterCueStep != ResumePlaybackAfterCueStep)
        {
            return false;
        }

        if (value.BeginPlaybackWhenPresenting != BeginPlaybackWhenPresenting)
        {
            return false;
        }

        if (value.BlankScreenWhenPresentedDesignationCompletes != BlankScreenWhenPresentedDesignationCompletes)
        {
            return false;
        }

        // Only the encoder's hardware device takes part; its profiles and selected profile name do
        // not.
        if (value.Encoder.HardwareDevice != Encoder.HardwareDevice)
        {
            return false;
        }

        return true;
    }

    public override void CopyTo(AudiovisualSettings destination, bool deepCopy = false)
    {
        destination.ContinuousSeekForwardInterval = ContinuousSeekForwardInterval;
        destination.ContinuousSeekReverseInterval = ContinuousSeekReverseInterval;
        destination.FastForwardRates = FastForwardRates;
        destination.FastReverseRates = FastReverseRates;
        destination.SlowForwardRates = SlowForwardRates;
        destination.SlowReverseRates = SlowReverseRates;
        destination.StepSmall = StepSmall;
        destination.StepMedium = StepMedium;
        destination.StepLarge = StepLarge;
        destination.PositionRefreshInterval = PositionRefreshInterval;
        destination.CueStep = CueStep;
        destination.ResumePlaybackAfterCueStep = ResumePlaybackAfterCueStep;

        // deepCopy is passed on unchanged. The encoder's CopyTo also runs its profiles through
        // Clean on the destination.
        Player.CopyTo(destination.Player, deepCopy);
        Encoder.CopyTo(destination.Encoder, deepCopy);
        Probe.CopyTo(destination.Probe, deepCopy);

        // The presentation flags are copied last, after the nested objects.
        destination.BeginPlaybackWhenPresenting = BeginPlaybackWhenPresenting;
        destination.BlankScreenWhenPresentedDesignationCompletes = BlankScreenWhenPresentedDesignationCompletes;
    }
}
