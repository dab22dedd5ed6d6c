/*
 * Pairs a command name with its hotkey string for serialization. The constructor copies both
 * values from a CommandHotkey, and CopyTo writes both back.
 */
using OblaRo.Settings;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Dto
{
    public class CommandHotkeyDto : CreateableDto<CommandHotkey>
    {
        #region Constructors

        public CommandHotkeyDto()
        {
        }

        public CommandHotkeyDto(CommandHotkey k)
        {
            Command = k.Command;
            Hotkey = k.Hotkey;
        }

        #endregion
        #region Methods

        public override void CopyTo(CommandHotkey destination, bool deepCopy = false)
        {
            // Unlike the other DTOs here, both values are copied even when null. The ! operator
            // only suppresses the compiler's nullable warning and does not check anything.
            destination.Command = Command!;
            destination.Hotkey = Hotkey;
        }

        #endregion
        #region Properties

        public string? Command { get; set; }
        public string? Hotkey { get; set; }

        #endregion
    }
}
