/*
 * Defines nine singleton menu commands that add a pane to the presentation's composition. Each is
 * a thin wrapper that forwards to the shared AddPane helper with a fixed PaneEdge and
 * PaneAddScope. Availability chains the base command's own test with AddPane.CanExecute, so a
 * command is enabled only when the Obsidian feature is on, a view-model exists and the composition
 * already holds at least one pane. Execution hands the composition change, the active-pane message
 * and the undo record to AddPane.Execute. The command passes itself so the undo entry is tagged
 * with it. Only the floating variant behaves differently, because it also enters pane layout edit
 * mode.
 */
using OblaRo.Presentation.Commands;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Adds a new pane to the right of the active pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneRightOfActivePaneCommand) })]
public class AddPaneRightOfActivePaneCommand : PresentationViewModelCommandBase, IAddPaneRightOfActivePaneCommand
{
    // The command context goes to the base class. Since the service is registered as a singleton,
    // one shared instance carries the DisplayName set here.
    public AddPaneRightOfActivePaneCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Right of Active Pane";
    }

    // The && means AddPane.CanExecute runs only after the base check passes, and a false from
    // either side disables the command.
    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    // caseContext and status are not used. The Task comes straight from AddPane.Execute, which
    // finishes synchronously. It yields Cancelled when the feature is off, the view-model is null,
    // there are no panes or the composer's TryApply refuses the change.
    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // Passing this tags the undo step, which records the composition from before and after the
        // add. With three panes (indices 0 to 2), the new pane is appended at index 3 and a
        // SetActivePaneMessage makes index 3 active.
        return AddPane.Execute(viewModel, PaneEdge.Right, PaneAddScope.ActivePane, this);
    }
}

/// <summary>
/// Adds a new pane to the left of the active pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneLeftOfActivePaneCommand) })]
public class AddPaneLeftOfActivePaneCommand : PresentationViewModelCommandBase, IAddPaneLeftOfActivePaneCommand
{
    public AddPaneLeftOfActivePaneCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Left of Active Pane";
    }

    // Same gate as every other add command: a single existing pane is enough.
    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // Same flow as the right-hand variant, with only PaneEdge.Left changed. The source pane is
        // whichever index PresentationSceneReader reports as active at the moment the command
        // runs.
        return AddPane.Execute(viewModel, PaneEdge.Left, PaneAddScope.ActivePane, this);
    }
}

/// <summary>
/// Adds a new pane above the active pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneAboveActivePaneCommand) })]
public class AddPaneAboveActivePaneCommand : PresentationViewModelCommandBase, IAddPaneAboveActivePaneCommand
{
    public AddPaneAboveActivePaneCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Above Active Pane";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        // Enablement depends on pane count, not on which pane is active.
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // PaneEdge.Above with ActivePane scope; the active pane index is read from host state
        // inside AddPane.Execute.
        return AddPane.Execute(viewModel, PaneEdge.Above, PaneAddScope.ActivePane, this);
    }
}

/// <summary>
/// Adds a new pane below the active pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneBelowActivePaneCommand) })]
public class AddPaneBelowActivePaneCommand : PresentationViewModelCommandBase, IAddPaneBelowActivePaneCommand
{
    public AddPaneBelowActivePaneCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Below Active Pane";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // PaneEdge.Below with ActivePane scope; if the composer rejects the change, nothing is
        // attached, posted or recorded for undo.
        return AddPane.Execute(viewModel, PaneEdge.Below, PaneAddScope.ActivePane, this);
    }
}

/// <summary>
/// Adds a new pane to the <b>right</b> of <i>every</i> existing pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneRightOfAllPanesCommand) })]
public class AddPaneRightOfAllPanesCommand : PresentationViewModelCommandBase, IAddPaneRightOfAllPanesCommand
{
    public AddPaneRightOfAllPanesCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Right of All Panes";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        // The AllPanes variants are gated exactly like the single-pane ones and need only one
        // existing pane.
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // With AllPanes scope, AddPane still reads the active pane index and hands it to
        // AddPaneCommand along with the scope. The new pane's index is still taken as the pane
        // count before the change.
        return AddPane.Execute(viewModel, PaneEdge.Right, PaneAddScope.AllPanes, this);
    }
}

/// <summary>
/// Adds a new pane to the <b>left</b> of <i>every</i> existing pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneLeftOfAllPanesCommand) })]
public class AddPaneLeftOfAllPanesCommand : PresentationViewModelCommandBase, IAddPaneLeftOfAllPanesCommand
{
    public AddPaneLeftOfAllPanesCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Left of All Panes";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // PaneEdge.Left with AllPanes scope; the updated composition is attached with
        // AttachMode.PreserveClocks before the active-pane message is posted.
        return AddPane.Execute(viewModel, PaneEdge.Left, PaneAddScope.AllPanes, this);
    }
}

/// <summary>
/// Adds a new pane above <i>every</i> existing pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneAboveAllPanesCommand) })]
public class AddPaneAboveAllPanesCommand : PresentationViewModelCommandBase, IAddPaneAboveAllPanesCommand
{
    public AddPaneAboveAllPanesCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Above All Panes";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // PaneEdge.Above with AllPanes scope, tagged with this command on the undo stack.
        return AddPane.Execute(viewModel, PaneEdge.Above, PaneAddScope.AllPanes, this);
    }
}

/// <summary>
/// Adds a new pane below <i>every</i> existing pane. The new pane becomes active.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddPaneBelowAllPanesCommand) })]
public class AddPaneBelowAllPanesCommand : PresentationViewModelCommandBase, IAddPaneBelowAllPanesCommand
{
    public AddPaneBelowAllPanesCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Pane Below All Panes";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // PaneEdge.Below with AllPanes scope; the default enterEditMode of false leaves the
        // current tool and edit mode untouched.
        return AddPane.Execute(viewModel, PaneEdge.Below, PaneAddScope.AllPanes, this);
    }
}

/// <summary>
/// Adds a floating pane and drops the user straight into pane layout edit mode with the new pane already chosen.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IAddFloatingPaneCommand) })]
public class AddFloatingPaneCommand : PresentationViewModelCommandBase, IAddFloatingPaneCommand
{
    public AddFloatingPaneCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add New Floating Pane";
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        // A floating pane also requires at least one existing pane, because AddPane.CanExecute
        // checks for a pane count above zero.
        return base.CanExecuteOverride(viewModel, caseContext) && AddPane.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, Threading.IExecutionStatus status)
    {
        // PaneEdge.Right is passed alongside the Floating scope. With enterEditMode true, AddPane
        // sets IsPaneLayoutEditOrigin, switches to the Select tool and posts
        // SetPaneLayoutEditMessage for the new pane's index. This happens after the active-pane
        // message and before the undo step is recorded.
        return AddPane.Execute(viewModel, PaneEdge.Right, PaneAddScope.Floating, this, enterEditMode: true);
    }
}
