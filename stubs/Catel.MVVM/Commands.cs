// Stand-in for Catel.MVVM (not served by any registry): commands over an action or a task.

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Catel.MVVM
{
    /// <summary>
    /// Runs its action only while <see cref="CanExecute"/> is true.
    /// </summary>
    public class Command : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        public Command(Action execute, Func<bool> canExecute = null)
            : this(parameter => execute(), canExecute)
        {
        }

        protected Command(Action<object> execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute(parameter);
            }
        }
    }

    /// <summary>
    /// Starts its task; a fault is kept on the task, not thrown into the caller.
    /// </summary>
    public class TaskCommand : Command
    {
        public TaskCommand(Func<Task> execute)
            : base(parameter => execute(), null)
        {
        }
    }

    /// <summary>
    /// Starts its task with the command parameter converted to <typeparamref name="TParameter"/>.
    /// </summary>
    public class TaskCommand<TParameter> : Command
    {
        public TaskCommand(Func<TParameter, Task> execute)
            : base(parameter => execute(Convert(parameter)), null)
        {
        }

        private static TParameter Convert(object parameter)
        {
            if (parameter == null || parameter is TParameter)
            {
                return parameter is TParameter value ? value : default(TParameter);
            }

            return (TParameter)TypeDescriptor.GetConverter(typeof(TParameter)).ConvertFrom(parameter);
        }
    }
}
