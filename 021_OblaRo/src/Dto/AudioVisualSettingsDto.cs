/*
 * Converts audiovisual playback settings to and from a serializable form. Time spans become
 * seconds held as doubles, rate lists become single strings through DataValue.Serialize, and
 * player, encoder and probe settings become their own DTOs. The constructor takes a snapshot of
 * every value in a live settings object. CopyTo writes back only the entries that yield a value,
 * so a partly filled DTO updates just those settings.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Settings;
using System;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Dto
{
    [XmlType("AudioVisualSettings")]
    public class AudioVisualSettingsDto : DataTransferObject<AudiovisualSettings>
    {
        #region Constructors

        /// <summary>
        /// A parameterless constructor is required by XmlSerializer, which fills the properties
        /// after creating the object.
        /// </summary>
        public AudioVisualSettingsDto()
        {  
        }

        public AudioVisualSettingsDto(AudiovisualSettings s)
        {
            // Intervals are stored as fractional seconds, so a 1500 ms interval becomes 1.5.
            // CopyTo rebuilds it with TimeSpan.FromSeconds(1.5).
            ContinuousSeekForwardInterval = s.ContinuousSeekForwardInterval.TotalSeconds.ToDto();
            ContinuousSeekReverseInterval = s.ContinuousSeekReverseInterval.TotalSeconds.ToDto();
            PositionRefreshInterval = s.PositionRefreshInterval.TotalSeconds.ToDto();
            // Each rate list is flattened into one string so it fits a single XML value. CopyTo
            // parses it back with DataValue.TryDeserializeEach<float>.
            SlowForwardRates = DataValue.Serialize(s.SlowForwardRates, 4);
            SlowReverseRates = DataValue.Serialize(s.SlowReverseRates, 4);
            FastForwardRates = DataValue.Serialize(s.FastForwardRates, 4);
            FastReverseRates = DataValue.Serialize(s.FastReverseRates, 4);
            StepLarge = s.StepLarge.TotalSeconds.ToDto();
            StepMedium = s.StepMedium.TotalSeconds.ToDto();
            StepSmall = s.StepSmall.TotalSeconds.ToDto();
            CueStep = s.CueStep.TotalSeconds.ToDto();
            ResumePlaybackAfterCueStep = s.ResumePlaybackAfterCueStep.ToDto();
            BeginPlaybackWhenPresenting = s.BeginPlaybackWhenPresenting.ToDto();
            BlankScreenWhenPresentedDesignationCompletes = s.BlankScreenWhenPresentedDesignationCompletes.ToDto();

            // Nested DTOs stay null when the source has no corresponding settings object.
            PlayerSettings = s.PlayerSettings is null ? null : new AudioVisualPlayerSettingsDto(s.PlayerSettings);
            EncoderSettings = s.EncoderSettings is null ? null : new AudioVisualEncoderSettingsDto(s.EncoderSettings);
            ProbeSettings = s.ProbeSettings is null ? null : new AudioVisualProbeSettingsDto(s.ProbeSettings);
        }

        #endregion
        #region Methods

        public override void CopyTo(AudiovisualSettings destination, bool deepCopy = false)
        {
            // Every setting goes through TryGetValue first, so an entry with no value keeps the
            // destination's current setting instead of overwriting it with a default.
            if (CueStep.TryGetValue(out var cueStepSeconds))
                destination.CueStep = TimeSpan.FromSeconds(cueStepSeconds);

            if (ResumePlaybackAfterCueStep.TryGetValue(out var shouldResumePlayback))
                destination.ResumePlaybackAfterCueStep = shouldResumePlayback;

            if (BeginPlaybackWhenPresenting.TryGetValue(out var shouldBeginPlaybackWhenPresenting))
                destination.BeginPlaybackWhenPresenting = shouldBeginPlaybackWhenPresenting;

            if (ContinuousSeekForwardInterval.TryGetValue(out var continuousSeekForwardIntervalSeconds))
                destination.ContinuousSeekForwardInterval = TimeSpan.FromSeconds(continuousSeekForwardIntervalSeconds);

            if (ContinuousSeekReverseInterval.TryGetValue(out var continuousSeekReverseIntervalSeconds))
                destination.ContinuousSeekReverseInterval = TimeSpan.FromSeconds(continuousSeekReverseIntervalSeconds);

            if (PositionRefreshInterval.TryGetValue(out var positionRefreshIntervalSeconds))
                destination.PositionRefreshInterval = TimeSpan.FromSeconds(positionRefreshIntervalSeconds);

            // A rate list is replaced only when DataValue.TryDeserializeEach succeeds. Otherwise
            // the destination keeps its existing list.
            if (DataValue.TryDeserializeEach<float>(SlowForwardRates, out var slowForwardRates))
                destination.SlowForwardRates = slowForwardRates;

            if (DataValue.TryDeserializeEach<float>(SlowReverseRates, out var slowReverseRates))
                destination.SlowReverseRates = slowReverseRates!;

            if (DataValue.TryDeserializeEach<float>(FastForwardRates, out var fastForwardRates))
                destination.FastForwardRates = fastForwardRates!;

            if (DataValue.TryDeserializeEach<float>(FastReverseRates, out var fastReverseRates))
                destination.FastReverseRates = fastReverseRates!;

            if (StepSmall.TryGetValue(out var stepSmallSeconds))
                destination.StepSmall = TimeSpan.FromSeconds(stepSmallSeconds);

            if (StepMedium.TryGetValue(out var stepMediumSeconds))
                destination.StepMedium = TimeSpan.FromSeconds(stepMediumSeconds);

            if (StepLarge.TryGetValue(out var stepLargeSeconds))
                destination.StepLarge = TimeSpan.FromSeconds(stepLargeSeconds);

            // Nested settings are built as new objects from their DTOs and assigned in place of
            // the destination's existing ones, not merged into them.
            if (PlayerSettings.TryCreate(out var playerSettings))
                destination.PlayerSettings = playerSettings;

            if (EncoderSettings.TryCreate(out var encoderSettings))
                destination.EncoderSettings = encoderSettings;

            if (ProbeSettings.TryCreate(out var probeSettings))
                destination.ProbeSettings = probeSettings;

            if (BlankScreenWhenPresentedDesignationCompletes.TryGetValue(out var blankScreenWhenPresentedDesignationCompletes))
                destination.BlankScreenWhenPresentedDesignationCompletes = blankScreenWhenPresentedDesignationCompletes;
        }

        #endregion
        #region Properties

        public AudioVisualPlayerSettingsDto? PlayerSettings { get; set; }
        public AudioVisualEncoderSettingsDto? EncoderSettings { get; set; }
        public AudioVisualProbeSettingsDto? ProbeSettings { get; set; }
        public ValueDto<double>? CueStep { get; set; }
        public ValueDto<bool>? ResumePlaybackAfterCueStep { get; set; }
        public ValueDto<bool>? BeginPlaybackWhenPresenting { get; set; }
        public ValueDto<double>? StepLarge { get; set; }
        public ValueDto<double>? StepMedium { get; set; }
        public ValueDto<double>? StepSmall { get; set; }
        /// <summary>
        /// The rates are strings rather than arrays because they hold the output of
        /// DataValue.Serialize.
        /// </summary>
        public string? SlowForwardRates { get; set; }
        public string? SlowReverseRates { get; set; }
        public string? FastForwardRates { get; set; }
        public string? FastReverseRates { get; set; }
        public ValueDto<double>? ContinuousSeekForwardInterval { get; set; }
        public ValueDto<double>? ContinuousSeekReverseInterval { get; set; }
        public ValueDto<double>? PositionRefreshInterval { get; set; }
        public ValueDto<bool>? BlankScreenWhenPresentedDesignationCompletes { get; set; }

        #endregion
    }
}
