/*
 * Exposes the annotation commands (z-order, drawing and markup tools, erasing, stamps,
 * presentation pointers, colour presets and crop/zoom) as typed properties over one shared command
 * manager. Each property looks its command up through CommandManager.Commands.Get on every read,
 * so nothing is cached here and a read returns whatever the command collection yields at that
 * moment. Apart from the injected manager the class holds no state.
 */
using OblaRo.Commands.Annotations;

namespace OblaRo.Commands;

/// <summary>
/// The class is registered under IAnnotationCommands with a singleton creation policy. Because
/// lookups happen per read, that single instance keeps no command references of its own.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IAnnotationCommands))]
public class AnnotationCommands : IAnnotationCommands
{
	/// <summary>
	/// Only stores the manager. No command is resolved here, so construction does not depend on
	/// which commands are present in the collection.
	/// </summary>
	public AnnotationCommands(ICommandManager commandManager)
	{
		CommandManager = commandManager;
	}

	/// <summary>
	/// Protected so subclasses can add properties that resolve through the same manager.
	/// </summary>
	protected ICommandManager CommandManager { get; }

	/// <summary>
	/// Each property runs a fresh lookup on every read. Code that uses one command several times
	/// can keep the returned reference instead of reading the property again.
	/// </summary>
	public IArrangeToBackCommand ArrangeToBack => CommandManager.Commands.Get<IArrangeToBackCommand>();
	public IArrangeBackwardCommand ArrangeBackward => CommandManager.Commands.Get<IArrangeBackwardCommand>();
	public IArrangeForwardCommand ArrangeForward => CommandManager.Commands.Get<IArrangeForwardCommand>();
	public IArrangeToFrontCommand ArrangeToFront => CommandManager.Commands.Get<IArrangeToFrontCommand>();
	/// <summary>
	/// Tool commands are resolved one per interface type, so adding a tool means adding both an
	/// interface and a matching property here.
	/// </summary>
	public IArrowToolCommand ArrowTool => CommandManager.Commands.Get<IArrowToolCommand>();
	public ICalloutToolCommand CalloutTool => CommandManager.Commands.Get<ICalloutToolCommand>();
	public IDrawingToolCommand DrawingTool => CommandManager.Commands.Get<IDrawingToolCommand>();
	public IDuplicateContextualCommand DuplicateContextual => CommandManager.Commands.Get<IDuplicateContextualCommand>();
	public IEllipseToolCommand EllipseTool => CommandManager.Commands.Get<IEllipseToolCommand>();
	public IEraseAllCommand EraseAll => CommandManager.Commands.Get<IEraseAllCommand>();
	/// <summary>
	/// EraseBack and EraseBack2 are separate interfaces and are resolved independently. They are
	/// not two views of one command.
	/// </summary>
	public IEraseBackCommand EraseBack => CommandManager.Commands.Get<IEraseBackCommand>();
	public IEraseBack2Command EraseBack2 => CommandManager.Commands.Get<IEraseBack2Command>();
	public IEraseSelectedCommand EraseSelected => CommandManager.Commands.Get<IEraseSelectedCommand>();
	public IEraseContextualCommand EraseContextual => CommandManager.Commands.Get<IEraseContextualCommand>();
	public IFilledEllipseToolCommand FilledEllipseTool => CommandManager.Commands.Get<IFilledEllipseToolCommand>();
	public IFilledPolygonToolCommand FilledPolygonTool => CommandManager.Commands.Get<IFilledPolygonToolCommand>();
	public IFilledRectangleToolCommand FilledRectangleTool => CommandManager.Commands.Get<IFilledRectangleToolCommand>();
	public IFreehandToolCommand FreehandTool => CommandManager.Commands.Get<IFreehandToolCommand>();
	public IHighlightToolCommand HighlightTool => CommandManager.Commands.Get<IHighlightToolCommand>();
	public IInvertToolCommand InvertTool => CommandManager.Commands.Get<IInvertToolCommand>();
	public ILineToolCommand LineTool => CommandManager.Commands.Get<ILineToolCommand>();
	public IPolygonToolCommand PolygonTool => CommandManager.Commands.Get<IPolygonToolCommand>();
	public IRectangleToolCommand RectangleTool => CommandManager.Commands.Get<IRectangleToolCommand>();
	public IRedactToolCommand RedactTool => CommandManager.Commands.Get<IRedactToolCommand>();
	public ISelectToolCommand SelectTool => CommandManager.Commands.Get<ISelectToolCommand>();
	public IFocusToolCommand FocusTool => CommandManager.Commands.Get<IFocusToolCommand>();
	public IObscureToolCommand ObscureTool => CommandManager.Commands.Get<IObscureToolCommand>();
	public ITextToolCommand TextTool => CommandManager.Commands.Get<ITextToolCommand>();
	public IStampToolCommand StampTool => CommandManager.Commands.Get<IStampToolCommand>();
	/// <summary>
	/// Stamp management commands are listed among the tool commands but are resolved in exactly the
	/// same way.
	/// </summary>
	public IImportStampCommand ImportStamp => CommandManager.Commands.Get<IImportStampCommand>();
	public IManageStampsCommand ManageStamps => CommandManager.Commands.Get<IManageStampsCommand>();
	public INewTextStampCommand NewTextStamp => CommandManager.Commands.Get<INewTextStampCommand>();
	public IMagnifierToolCommand MagnifierTool => CommandManager.Commands.Get<IMagnifierToolCommand>();
	public ILaserPointerToolCommand LaserPointerTool => CommandManager.Commands.Get<ILaserPointerToolCommand>();
	public ISpotlightToolCommand SpotlightTool => CommandManager.Commands.Get<ISpotlightToolCommand>();
	/// <summary>
	/// The ten preset slots are ten distinct interface types, so Get tells them apart by type
	/// rather than by an index. A new slot needs its own interface and property.
	/// </summary>
	public IColorPreset0Command ColorPreset0 => CommandManager.Commands.Get<IColorPreset0Command>();
	public IColorPreset1Command ColorPreset1 => CommandManager.Commands.Get<IColorPreset1Command>();
	public IColorPreset2Command ColorPreset2 => CommandManager.Commands.Get<IColorPreset2Command>();
	public IColorPreset3Command ColorPreset3 => CommandManager.Commands.Get<IColorPreset3Command>();
	public IColorPreset4Command ColorPreset4 => CommandManager.Commands.Get<IColorPreset4Command>();
	public IColorPreset5Command ColorPreset5 => CommandManager.Commands.Get<IColorPreset5Command>();
	public IColorPreset6Command ColorPreset6 => CommandManager.Commands.Get<IColorPreset6Command>();
	public IColorPreset7Command ColorPreset7 => CommandManager.Commands.Get<IColorPreset7Command>();
	public IColorPreset8Command ColorPreset8 => CommandManager.Commands.Get<IColorPreset8Command>();
	public IColorPreset9Command ColorPreset9 => CommandManager.Commands.Get<IColorPreset9Command>();
	public ICropZoomToolCommand CropZoomTool => CommandManager.Commands.Get<ICropZoomToolCommand>();
}
