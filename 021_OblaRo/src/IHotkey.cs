namespace OblaRo
{
    /// <summary>
    /// Hotkeys are compared through IEquivalence and duplicated through ICopyable, so a copy can be
    /// changed without altering the source hotkey. TryGetDigit lets numeric keys be read as values.
    /// </summary>
    public interface IHotkey: IEquivalence, ICopyable<IHotkey>
    {
        /// <summary>
        /// Gets a value indicating whether this <see cref="IHotkey"/> represents no hotkey.
        /// </summary>
        /// <value><c>true</c> if this <see cref="IHotkey"/> is none; otherwise, <c>false</c>.</value>
        bool IsNone { get; }

        /// <summary>
        /// Gets the name shown for this <see cref="IHotkey"/>.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Tests this instance to determine whether it is a numeric digit.
        /// </summary>
        /// <param name="digit">Returns the digit value when this instance is a digit.</param>
        /// <returns><c>true</c> if this instance is a digit; otherwise, <c>false</c>.</returns>
        bool TryGetDigit(out int digit);
    }
}
