/*
 * Command collection for WPF, registered as one shared instance under both IWpfCommands and
 * ICommands. It passes each command group to the base Commands and adds a SubMenuParent accessor.
 */
using Autofac;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.SingleInstance, typeof(IWpfCommands), typeof(ICommands))]
	public class WpfCommands : Commands, IWpfCommands
	{
		public WpfCommands(
			ICommandManager commandManager,
			IAnnotationCommands annotations,
			IDesignationCommands designations,
			IPresentationCommands presentation,
			ILifetimeScope lifetimeScope)
			: base(commandManager, annotations, designations, presentation, lifetimeScope)
		{

		}

		/// <summary>
		/// Resolved through Get on every read rather than stored in a field.
		/// </summary>
		public ISubMenuParentCommand SubMenuParent => Get<ISubMenuParentCommand>();
	}
}
