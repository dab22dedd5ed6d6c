namespace OblaRo.Commands;

/// <summary>
/// A command as the application and bound UI both see it.
/// </summary>
public interface ICommand : ICommandBase, System.Windows.Input.ICommand
{
}

/// <summary>
/// TParameter is contravariant and must be a reference type. The parameterless members inherited
/// from ICommand remain alongside these.
/// </summary>
public interface ICommand<in TParameter> : ICommand where TParameter : class
{
	bool CanExecute(TParameter parameter);

	Task<CommandResult> Execute(TParameter parameter);
}
