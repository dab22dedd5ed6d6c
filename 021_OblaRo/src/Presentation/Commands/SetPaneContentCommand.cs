/*
 * Carries a pane index and a media descriptor for that pane.
 */
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Media;

namespace OblaRo.Presentation.Commands;

public sealed record SetPaneContentCommand(int PaneIndex, MediaDescriptor Descriptor) : CompositionCommand;
