/*
 * Kinds of media problem; Unknown comes first, so it is the default value.
 */
namespace OblaRo.ViewModels;

public enum MediaProblem {
	Unknown,
	NonVideoDeposition,
	Slow,
	Missing,
}
