/*
 * Groups the annotation commands behind one interface, reached from ICommands through its
 * Annotations property. Each command is a get-only property typed with its own command interface,
 * so callers get a specific command without a lookup or cast. The members fall into arrange and
 * erase actions, tool selections, stamp actions and ten numbered color presets. Every property
 * carries the HasCustomShortcut attribute.
 */
namespace OblaRo.Commands;

using Annotations;

public interface IAnnotationCommands
{
	// Image annotations
	[HasCustomShortcut]
	IArrangeToBackCommand ArrangeToBack { get; }
	
	/// <summary>
	/// The four arrange commands run from ArrangeToBack through ArrangeBackward and ArrangeForward
	/// to ArrangeToFront. Each is its own type.
	/// </summary>
	[HasCustomShortcut]
	IArrangeBackwardCommand ArrangeBackward { get; }

	[HasCustomShortcut]
	IArrangeForwardCommand ArrangeForward { get; }

	[HasCustomShortcut]
	IArrangeToFrontCommand ArrangeToFront { get; }

	[HasCustomShortcut]
	IDuplicateContextualCommand DuplicateContextual { get; }

	/// <summary>
	/// Each erase variant, EraseBack2 included, is a separate command type. A caller therefore
	/// picks one by property rather than by passing an argument.
	/// </summary>
	[HasCustomShortcut]
	IEraseAllCommand EraseAll { get; }

	[HasCustomShortcut]
	IEraseBackCommand EraseBack { get; }

	[HasCustomShortcut]
	IEraseBack2Command EraseBack2 { get; }

	[HasCustomShortcut]
	IEraseSelectedCommand EraseSelected { get; }

	[HasCustomShortcut]
	IEraseContextualCommand EraseContextual { get; }

	/// <summary>
	/// Tool selections start here. Adding a tool means declaring a new command interface and a
	/// property for it. Every class implementing this interface must then supply that property.
	/// </summary>
	[HasCustomShortcut]
	IArrowToolCommand ArrowTool { get; }

	[HasCustomShortcut]
	ICalloutToolCommand CalloutTool { get; }

	[HasCustomShortcut]
	IDrawingToolCommand DrawingTool { get; }

	[HasCustomShortcut]
	IEllipseToolCommand EllipseTool { get; }

	[HasCustomShortcut]
	IFilledEllipseToolCommand FilledEllipseTool { get; }

	[HasCustomShortcut]
	IFilledPolygonToolCommand FilledPolygonTool { get; }

	[HasCustomShortcut]
	IFilledRectangleToolCommand FilledRectangleTool { get; }

	[HasCustomShortcut]
	IFreehandToolCommand FreehandTool { get; }

	[HasCustomShortcut]
	IHighlightToolCommand HighlightTool { get; }

	[HasCustomShortcut]
	IInvertToolCommand InvertTool { get; }

	[HasCustomShortcut]
	ILineToolCommand LineTool { get; }

	[HasCustomShortcut]
	IPolygonToolCommand PolygonTool { get; }

	[HasCustomShortcut]
	IRectangleToolCommand RectangleTool { get; }

	[HasCustomShortcut]
	IRedactToolCommand RedactTool { get; }

	[HasCustomShortcut]
	ISelectToolCommand SelectTool { get; }

	[HasCustomShortcut]
	IFocusToolCommand FocusTool { get; }
	
	[HasCustomShortcut]
	IObscureToolCommand ObscureTool { get; }
	
	[HasCustomShortcut]
	IStampToolCommand StampTool { get; }

	/// <summary>
	/// ImportStamp, ManageStamps and NewTextStamp are declared next to StampTool. Nothing in the
	/// types marks them apart from the tool commands.
	/// </summary>
	[HasCustomShortcut]
	IImportStampCommand ImportStamp { get; }
	
	[HasCustomShortcut]
	IManageStampsCommand ManageStamps { get; }
	
	[HasCustomShortcut]
	INewTextStampCommand NewTextStamp { get; }
	
	[HasCustomShortcut]
	ITextToolCommand TextTool { get; }

	[HasCustomShortcut]
	IMagnifierToolCommand MagnifierTool { get; }
	
	[HasCustomShortcut]
	ILaserPointerToolCommand LaserPointerTool { get; }

	[HasCustomShortcut]
	ISpotlightToolCommand SpotlightTool { get; }
	// Colors
	[HasCustomShortcut]
	IColorPreset0Command ColorPreset0 { get; }

	/// <summary>
	/// ColorPreset0 through ColorPreset9 give ten presets. Each has its own command type instead of
	/// one command taking an index.
	/// </summary>
	[HasCustomShortcut]
	IColorPreset1Command ColorPreset1 { get; }

	[HasCustomShortcut]
	IColorPreset2Command ColorPreset2 { get; }

	[HasCustomShortcut]
	IColorPreset3Command ColorPreset3 { get; }

	[HasCustomShortcut]
	IColorPreset4Command ColorPreset4 { get; }

	[HasCustomShortcut]
	IColorPreset5Command ColorPreset5 { get; }

	[HasCustomShortcut]
	IColorPreset6Command ColorPreset6 { get; }

	[HasCustomShortcut]
	IColorPreset7Command ColorPreset7 { get; }

	[HasCustomShortcut]
	IColorPreset8Command ColorPreset8 { get; }

	[HasCustomShortcut]
	IColorPreset9Command ColorPreset9 { get; }
}
