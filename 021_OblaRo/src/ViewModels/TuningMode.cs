/*
 * Three tuning modes (Start, Stop and Link), with Start as the zero default.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

using System.Diagnostics.CodeAnalysis;

public enum TuningMode {
	Start,
	Stop,
	Link
}
