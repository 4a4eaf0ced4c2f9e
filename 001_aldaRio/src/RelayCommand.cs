/*
 * Wraps an execute delegate and an optional predicate as an ICommand for WPF bindings; with no
 * predicate the command can always run.
 */
using System;
using System.Windows.Input;

namespace aldaRio
{
	public class RelayCommand : ICommand
	{
		private readonly Action<object> _execute;
		private readonly Predicate<object> _canExecute;

		public RelayCommand(Action<object> execute)
		  : this(execute, null)
		{
		}

		public RelayCommand(Action<object> execute, Predicate<object> canExecute)
		{
			if (execute == null)
				throw new ArgumentNullException("execute");
			_execute = execute;
			_canExecute = canExecute;
		}

		public bool CanExecute(object parameters)
		{
			return _canExecute == null || _canExecute(parameters);
		}
		public event EventHandler CanExecuteChanged
		{
			add
			{
				// Forwarding to RequerySuggested lets WPF re-query CanExecute on its own input and
				// focus changes, so the command never raises the event itself.
				CommandManager.RequerySuggested += value;
			}
			remove
			{
				CommandManager.RequerySuggested -= value;
			}
		}

		public void Execute(object parameters)
		{
			_execute(parameters);
		}
	}
}
