namespace OblaRo.Models
{
    /// <summary>
    /// Describes the attributes of a scene record.
    /// </summary>
    public interface ISceneAttributes : IMediaAttributes, ICanCopyTo<ISceneAttributes>, ICanClone<ISceneAttributes>
    {
        /// <summary>
        /// Gets or sets a value indicating whether the scene advances automatically.
        /// </summary>
        bool IsAutoAdvance { get; set; }
    }
}
