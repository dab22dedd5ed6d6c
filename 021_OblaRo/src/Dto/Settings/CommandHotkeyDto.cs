/*
 * Carries one command-to-hotkey binding in serializable form: the constructor reads Command and
 * Hotkey from a CommandHotkey, and CopyTo writes both back.
 */
namespace OblaRo.Dto.Settings
{
    using OblaRo.Settings;

    /// <summary>
    /// DTO for command-hotkey bindings.
    /// </summary>
    public class CommandHotkeyDto : CreateableDto<CommandHotkey>
    {
        public CommandHotkeyDto() : base() {}

        /// <inheritdoc/>
        public CommandHotkeyDto(CommandHotkey k)
        {
            Command = k.Command;
            Hotkey = k.Hotkey;
        }

        /// <inheritdoc/>
        public override void CopyTo(CommandHotkey destination, bool deepCopy = false)
        {
            // Both values are assigned as they stand, null included, with no presence check.
            destination.Command = Command;
            destination.Hotkey = Hotkey;
        }

        /// <inheritdoc/>
        public string Command { get; set; }

        /// <inheritdoc/>
        public string Hotkey { get; set; }
    }
}
