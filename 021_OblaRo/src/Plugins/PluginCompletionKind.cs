namespace OblaRo.Plugins;

// The kinds a completion entry can say it is. A closed set: a plugin supplies identifiers and a
// kind name, never styling or behavior.
public enum PluginCompletionKind { Property, Function, Variable, Keyword }
