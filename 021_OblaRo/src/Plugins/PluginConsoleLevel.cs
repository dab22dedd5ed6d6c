/*
 * Console message levels: Info (0), Warning (1) and Error (2).
 */
namespace OblaRo.Plugins;

public enum PluginConsoleLevel { Info, Warning, Error }
