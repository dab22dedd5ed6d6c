/*
 * Carries a visual's id and the angle SetMediaRotationHandler writes into its Content fill.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Commands;

public sealed record SetMediaRotationCommand(Id<Visual> MediaId, Angle Rotation) : CompositionCommand;
