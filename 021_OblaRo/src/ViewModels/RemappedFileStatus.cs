/*
 * States of a remapped file; Unknown is the zero default.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public enum RemappedFileStatus {
	Unknown,
	Missing,
	OK,
	ReadyToCopy,
	Updated,
}
