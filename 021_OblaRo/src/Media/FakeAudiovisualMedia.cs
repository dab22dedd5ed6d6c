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
    }
}
