/*
 * Wraps one command as a row in the hotkey preferences list. The row holds a clone of the
 * command's hotkey, so edits change the clone and not the command's own hotkey. For color-preset
 * commands, it also holds the preset's color from app settings.
 */
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Drawing;

namespace OblaRo.ViewModels.Preferences
{
    public class CommandHotkeyViewModel : ViewModelBase, ICommandHotkeyViewModel
    {
        private OblaRo.Drawing.Color _color;

        public CommandHotkeyViewModel(ICommand command, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            Command = command;
            Hotkey = command.Hotkey.Clone();

            if (command is IColorPresetCommandBase c)
            {
                // The command's preset number indexes the presentation color preset list.
                Color = AppSettings.Presentation.ColorPresets[c.Preset];
            }
        }

        public ICommand Command { get; }

        public string CommandName => Command.DisplayName;

        public IHotkey Hotkey { get; }

        public CommandCategory Category => Command.Category;

        public OblaRo.Drawing.Color Color
        {
            get => _color;
            set => Notifier.SetProperty(ref _color, value);
        }

        public override string ToString()
        {
            // Preset is -1 for commands that are not color-preset commands, so they fall back to
            // the base text; preset 3 gives "Color Preset #3".
            if (Preset < 0)
            {
                return base.ToString();
            }
            return $"Color Preset #{Preset}";
        }

        public int Preset => (Command as IColorPresetCommandBase)?.Preset ?? -1;

        public string SearchKey => KeyboardPreferencesViewModel.GetRowKey(Command);
    }
}
