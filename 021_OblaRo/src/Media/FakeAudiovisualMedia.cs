namespace OblaRo.Media
{
    using Commands;

    /// <summary>Represents a fake implementation of the <see cref="AudiovisualMedia"/>.</summary>
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IAudiovisualMedia))]
    public sealed class FakeAudiovisualMedia : AudiovisualMedia
    {
        /// <inheritdoc />
        public FakeAudiovisualMedia(IAudiovisualParameters parameters, ICommandManager commandManager, IMediaContext mediaContext)
            : base(parameters, commandManager, mediaContext)
        {
        }

        /// <summary>The clone starts from a copy of this media's parameters.</summary>
        public override IAudiovisualMedia Clone(bool deepCopy = false)
            => new FakeAudiovisualMedia((IAudiovisualParameters)Parameters.Clone(deepCopy), CommandManager, MediaContext);
    }
}
