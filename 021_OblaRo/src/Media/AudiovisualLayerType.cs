namespace OblaRo.Media
{
    public enum AudiovisualLayerType
    {
        /// <summary>
        /// Indicates the layer type has not been set.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Indicates that this layer contains static imagery.
        /// </summary>
        Image = 1,
        /// <summary>
        /// The layer carries audio but no video.
        /// </summary>
        AudioOnly = 2,
        /// <summary>
        /// The layer carries video but no audio.
        /// </summary>
        VideoOnly = 3,
        /// <summary>
        /// Indicates that this layer contains both video and audio.
        /// </summary>
        VideoAndAudio = 4,
        /// <summary>
        /// The layer fills a stretch with no media of its own, such as a black background.
        /// </summary>
        Gap = 5
    }
}
