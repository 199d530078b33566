/*
 * The ICommand implementations the view models bind their buttons to: one for plain actions and one
 * that takes the control's CommandParameter. CanExecute is re-read whenever WPF suggests a requery,
 * so CommandManager.InvalidateRequerySuggested refreshes every button.
 */
using System;
using System.Windows.Input;

namespace GarleRio
{
    public class CommandHandler : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public CommandHandler(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();
    }

    public class CommandParameterHandler : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public CommandParameterHandler(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);
    }
}
