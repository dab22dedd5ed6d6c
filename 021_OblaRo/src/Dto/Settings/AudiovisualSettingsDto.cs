namespace OblaRo.Dto.Settings
{
    using System;
    using OblaRo.Collections;
    using OblaRo.Data;
    using OblaRo.Extensions;
    using OblaRo.Settings;

    /// <summary>
    /// Data transfer object describing audiovisual settings.
    /// </summary>
    [System.Xml.Serialization.XmlType("AudioVisualSettings")]
    public class AudioVisualSettingsDto : DataTransferObject<AudiovisualSettings>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AudioVisualSettingsDto() {}

        /// <summary>
        /// Constructor
        /// </summary>
        public AudioVisualSettingsDto(AudiovisualSettings s)
        {
            // Intervals are stored as seconds in a double, so 1.5 seconds round-trips as 1.5 and
            // is rebuilt with TimeSpan.FromSeconds.
            ContinuousSeekForwardInterval = Dto.Create(s.ContinuousSeekForwardInterval.TotalSeconds);
            ContinuousSeekReverseInterval = Dto.Create(s.ContinuousSeekReverseInterval.TotalSeconds);
            PositionRefreshInterval = Dto.Create(s.PositionRefreshInterval.TotalSeconds);

            // Each rate list is flattened to one string, with 4 passed to the serializer for every
            // list, so the value is compact in XML.
            SlowForwardRates = DataValue.Serialize(s.SlowForwardRates, 4);
            SlowReverseRates = DataValue.Serialize(s.SlowReverseRates, 4);
            FastForwardRates = DataValue.Serialize(s.FastForwardRates, 4);
            FastReverseRates = DataValue.Serialize(s.FastReverseRates, 4);

            StepLarge = Dto.Create(s.StepLarge.TotalSeconds);
            StepMedium = Dto.Create(s.StepMedium.TotalSeconds);
            StepSmall = Dto.Create(s.StepSmall.TotalSeconds);
            CueStep = Dto.Create(s.CueStep.TotalSeconds);
            // Each scalar is wrapped in a value DTO so that CopyTo can tell a setting that was
            // never saved from one saved as false or zero.
            ResumePlaybackAfterCueStep = Dto.Create(s.ResumePlaybackAfterCueStep);
            BeginPlaybackWhenPresenting = Dto.Create(s.BeginPlaybackWhenPresenting);
            BlankScreenWhenPresentedDesignationCompletes = Dto.Create(s.BlankScreenWhenPresentedDesignationCompletes);

            // The nested settings are captured as their own DTOs, so each one saves and restores
            // its part independently.
            Player = new AudioVisualPlayerSettingsDto(s.Player);
            Encoder = new AudioVisualEncoderSettingsDto(s.Encoder);
            Probe = new AudioVisualProbeSettingsDto(s.Probe);
        }

        /// <inheritdoc/>
        public override void CopyTo(AudiovisualSettings destination, bool deepCopy = false)
        {
            // Only values present in the file are applied; a missing value leaves the live setting
            // as it is, so older or partial files still load.
            if (CueStep.TryGetValue(out var cueStep))
                destination.CueStep = TimeSpan.FromSeconds(cueStep);

            if (ResumePlaybackAfterCueStep.TryGetValue(out var resume))
                destination.ResumePlaybackAfterCueStep = resume;

            if (BeginPlaybackWhenPresenting.TryGetValue(out var beginPlayback))
                destination.BeginPlaybackWhenPresenting = beginPlayback;

            if (ContinuousSeekForwardInterval.TryGetValue(out var seekForward))
                destination.ContinuousSeekForwardInterval = TimeSpan.FromSeconds(seekForward);

            if (ContinuousSeekReverseInterval.TryGetValue(out var seekReverse))
                destination.ContinuousSeekReverseInterval = TimeSpan.FromSeconds(seekReverse);

            if (PositionRefreshInterval.TryGetValue(out var positionRefresh))
                destination.PositionRefreshInterval = TimeSpan.FromSeconds(positionRefresh);

            // A rate list replaces the live one only when the whole string deserializes; a list
            // that fails to parse leaves the current rates in place.
            if (DataValue.TryDeserializeEach(SlowForwardRates, out IReadOnlyArray<float> rates))
                destination.SlowForwardRates = rates;

            if (DataValue.TryDeserializeEach(SlowReverseRates, out rates))
                destination.SlowReverseRates = rates;

            if (DataValue.TryDeserializeEach(FastForwardRates, out rates))
                destination.FastForwardRates = rates;

            if (DataValue.TryDeserializeEach(FastReverseRates, out rates))
                destination.FastReverseRates = rates;

            if (StepSmall.TryGetValue(out var stepSmall))
                destination.StepSmall = TimeSpan.FromSeconds(stepSmall);

            if (StepMedium.TryGetValue(out var stepMedium))
                destination.StepMedium = TimeSpan.FromSeconds(stepMedium);

            if (StepLarge.TryGetValue(out var stepLarge))
                destination.StepLarge = TimeSpan.FromSeconds(stepLarge);

            // A nested section is copied only when it can be created; when it cannot, that whole
            // group of live settings is left alone.
            if (Player.TryCreate(out var player))
                player.CopyTo(destination.Player);

            if (Encoder.TryCreate(out var encoder))
                encoder.CopyTo(destination.Encoder);

            if (Probe.TryCreate(out var probe))
                probe.CopyTo(destination.Probe);

            if (BlankScreenWhenPresentedDesignationCompletes.TryGetValue(out var blank))
                destination.BlankScreenWhenPresentedDesignationCompletes = blank;
        }

        /// <summary>
        /// Application playback and presentation setttings.
        /// </summary>
        public AudioVisualPlayerSettingsDto Player { get; set; }

        /// <summary>
        /// Application encoder and trimming settings.
        /// </summary>
        public AudioVisualEncoderSettingsDto Encoder { get; set; }

        /// <summary>
        /// Application probe and analysis settings.
        /// </summary>
        public AudioVisualProbeSettingsDto Probe { get; set; }

        /// <summary>
        /// Requested interval of cued playback.
        /// </summary>
        public ValueDto<double> CueStep { get; set; }

        /// <summary>
        /// Determines if cued playback should resume play() after seeking to new cue in playlist.
        /// </summary>
        public ValueDto<bool> ResumePlaybackAfterCueStep { get; set; }

        /// <summary>
        /// Determines if presentation should resume play() after seeking to new cue in playlist.
        /// </summary>
        public ValueDto<bool> BeginPlaybackWhenPresenting { get; set; }

        /// <summary>
        /// Interval of playback to skip over when large step is invoked.
        /// </summary>
        public ValueDto<double> StepLarge { get; set; }

        /// <summary>
        /// Interval of playback to skip over when medium step is invoked.
        /// </summary>
        public ValueDto<double> StepMedium { get; set; }

        /// <summary>
        /// Interval of playback to skip over when small step is invoked.
        /// </summary>
        public ValueDto<double> StepSmall { get; set; }

        /// <summary>
        /// List of supported playback rates when slow forward plaback invoked.
        /// </summary>
        public string SlowForwardRates { get; set; }

        /// <summary>
        /// List of supported playback rates when slow reverse playback invoked.
        /// </summary>
        public string SlowReverseRates { get; set; }

        /// <summary>
        /// List of supported playback rates when fast forward playback invoked.
        /// </summary>
        public string FastForwardRates { get; set; }

        /// <summary>
        /// List of supported playback rates when fast reverse playback invoked.
        /// </summary>
        public string FastReverseRates { get; set; }

        /// <summary>
        /// How far forward to seek with each interval when performing continuous-forward seeking.
        /// </summary>
        public ValueDto<double> ContinuousSeekForwardInterval { get; set; }

        /// <summary>
        /// How far reverse to seek with each interval when performing continuous-reverse seeking.
        /// </summary>
        public ValueDto<double> ContinuousSeekReverseInterval { get; set; }

        /// <summary>
        /// How often to refresh the UI with the latest position during playback.
        /// </summary>
        public ValueDto<double> PositionRefreshInterval { get; set; }

        /// <summary>
        /// Determines if the screen should be blanked when a presented designation reaches its end (Start = End).
        /// </summary>
        public ValueDto<bool> BlankScreenWhenPresentedDesignationCompletes { get; set; }
    }
}
