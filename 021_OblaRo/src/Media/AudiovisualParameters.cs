namespace OblaRo.Media
{
    using System;

    /// <summary>Represents a media audiovisual parameters.</summary>
    public class AudiovisualParameters : MediaParameters, IAudiovisualParameters
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AudiovisualParameters" /> class.
        /// </summary>
        /// <param name="source">The source file from which to create the media object.</param>
        public AudiovisualParameters(IAudiovisualFile source)
            : base(source, 0x1000)
        {
        }

        /// <inheritdoc />
        public TimeSpan Position { get; set; }

        /// <inheritdoc />
        public TimeRange CueRange { get; set; }

        /// <inheritdoc />
        public bool IsPositionRestrictedToCueRange { get; set; }

        /// <inheritdoc />
        public Threading.IDispatcher PlayerDispatcher { get; set; }

        /// <inheritdoc />
        public override void CopyTo(MediaParameters destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            // A destination of any other type receives only the base settings.
            if (destination is AudiovisualParameters audiovisualParameters)
            {
                audiovisualParameters.Position = this.Position;
                audiovisualParameters.CueRange = this.CueRange;
                audiovisualParameters.IsPositionRestrictedToCueRange = this.IsPositionRestrictedToCueRange;
                // This field is assigned as-is whether or not deepCopy is set, so both objects
                // share one dispatcher.
                audiovisualParameters.PlayerDispatcher = this.PlayerDispatcher;
            }
        }

        /// <summary>
        /// Determines whether the specified object is equivalent with this one. 
        /// </summary>
        /// <param name="other">The object to compare with this instance.</param>
        /// <param name="tolerance">The tolerance.</param>
        /// <returns>
        ///   <c>true</c> if the objects are equal; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
            {
                return false;
            }

            // Any other type, or null, is not equivalent.
            var otherAudiovisualParameters = other as AudiovisualParameters;

            // Only the base check uses the tolerance. The fields below must match exactly, and the
            // dispatcher must be the same instance, because == on an interface compares
            // references.
            return otherAudiovisualParameters != null
                && this.Position == otherAudiovisualParameters.Position
                && this.PlayerDispatcher == otherAudiovisualParameters.PlayerDispatcher
                && this.CueRange.Begin == otherAudiovisualParameters.CueRange.Begin
                && this.CueRange.End == otherAudiovisualParameters.CueRange.End
                && this.IsPositionRestrictedToCueRange == otherAudiovisualParameters.IsPositionRestrictedToCueRange;
        }

        /// <inheritdoc />
        public override MediaParameters CloneEmpty()
        {
            // Only the source carries over. Position, cue range, the restriction flag and the
            // dispatcher start at their defaults.
            return new AudiovisualParameters((IAudiovisualFile)this.Source);
        }
    }
}
