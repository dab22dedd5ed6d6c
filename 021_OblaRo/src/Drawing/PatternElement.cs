namespace OblaRo.Drawing
{
    /// <summary>
    ///     Represents an element or portion of a pattern of a <see cref="PatternBrush" />.
    /// </summary>
    public abstract class PatternElement<TSelf> : PatternElement where TSelf : PatternElement<TSelf>, new()
    {
        #region Overrides of BrushElement

        /// <summary>
        /// The new() constraint lets this create a TSelf, so every derived element needs a
        /// parameterless constructor.
        /// </summary>
        public override BrushElement CloneEmpty() => new TSelf();

        #endregion
    }

    public abstract class PatternElement : ColorBrushElement
    { }
}
