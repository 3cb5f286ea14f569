using System;
using System.Windows.Input;

namespace TelleMex.App.Starter;

public sealed class StarterCommand : ICommand
{
	private Action<object> execute;

	private Func<object, bool> canExecute;

	public event EventHandler CanExecuteChanged
	{
		add
		{
			CommandManager.RequerySuggested += value;
		}
		remove
		{
			CommandManager.RequerySuggested -= value;
		}
	}

	public StarterCommand(Action<object> execute, Func<object, bool> canExecute = null)
	{
		this.execute = execute;
		this.canExecute = canExecute;
	}

	public bool CanExecute(object parameter)
	{
		if (canExecute == null)
		{
			return true;
		}
		return canExecute(parameter);
	}

	public void Execute(object parameter)
	{
		execute(parameter);
	}
}
