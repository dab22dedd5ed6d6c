/*
 * Singleton context for the preferences screen that builds one row view model per command with an
 * editable hotkey. The rows are sorted by category value and then by display name, and kept in an
 * observable list exposed read-only. ReloadHotkeys copies each command's current hotkey back into
 * its row and re-reads preset colors. GetDefaults returns a settings object loaded with default
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Commands;
using OblaRo.Commands.Annotations;

namespace OblaRo.ViewModels.Preferences
{
    [ServiceRegistration(
        CreationPolicy.Singleton,
        typeof(IPreferencesViewModelContext)
    )]
    public class PreferencesViewModelContext : ViewModelContext, IPreferencesViewModelContext
    {
        private readonly Func<IAppSettings> _appSettingsFactory;

        protected ObservableList<CommandHotkeyViewModel> HotkeysInternal { get; } =
            new ObservableList<CommandHotkeyViewModel>();

        public PreferencesViewModelContext(
            Func<IAppSettings> appSettingsFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IClipboard clipboard,
            INavigationService navigationService,
            IViewModelThreadDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext
        )
            : base(
                dropListenerFactory,
                undoServiceFactory,
                clipboard,
                navigationService,
                dispatcher,
                commandManager,
                oblaRoContext
            )
        {
            _appSettingsFactory = appSettingsFactory;

            // Commands with read-only hotkeys get no row, and each row receives this context as
            // its view model context.
            var hotkeys = CommandManager
                .Commands
                .All
                .Where(c => !c.IsHotkeyReadOnly)
                .OrderBy(c => (int)c.Category)
                .ThenBy(c => c.DisplayName)
                .Select(c => new CommandHotkeyViewModel(c, this))
                .ToReadOnly();

            HotkeysInternal.SetItems(hotkeys);
        }

        public async Task<IAppSettings> GetDefaults()
        {
            // Defaults load into the object the factory returns, not into the AppSettings the rows
            // read colors from.
            var s = _appSettingsFactory();
            await s.LoadDefaults();
            return s;
        }

        public void ReloadHotkeys()
        {
            foreach (var hotkey in Hotkeys)
            {
                // The copy runs from command to row, so any edit made in the row's hotkey is
                // overwritten.
                hotkey.Command.Hotkey.CopyTo(hotkey.Hotkey);

                if (hotkey.Command is IColorPresetCommandBase c)
                {
                    // Setting Color goes through the notifier, so bound views see a changed preset
                    // color.
                    hotkey.Color = AppSettings.Presentation.ColorPresets[c.Preset];
                }
            }
        }

        public IReadOnlyArray<CommandHotkeyViewModel> Hotkeys => HotkeysInternal.ReadOnly;
    }
}
