namespace OblaRo.Commands;

/// <summary>
/// TParameter is contravariant and must be a reference type. The parameterless members inherited
/// from ICommand remain alongside these.
/// </summary>
public interface ICommand<in TParameter> : ICommand where TParameter : class
{
	bool CanExecute(TParameter parameter);

	Task<CommandResult> Execute(TParameter parameter);
}
