/*
 * Adapts a delegate to ICommand: the parameterless constructor wraps its action so the command
 * parameter is ignored. CanExecute always returns true and the CanExecuteChanged accessors keep no
 * handlers, so bound controls are never disabled by the command.
 */
using System;
using System.Windows.Input;

namespace DelegateCommand
{
    /// <summary>
    /// A command that runs an action, with or without the command parameter.
    /// </summary>
    public class Command : ICommand
    {
        private readonly Action<object> _execute;

        public Command(Action execute)
        {
            _execute = parameter => execute();
        }

        public Command(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
