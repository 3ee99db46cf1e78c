/*
 * ICommand over delegates. CanExecuteChanged is tied to WPF's CommandManager, so
 * CommandManager.InvalidateRequerySuggested re-queries every command's CanExecute.
 */
using System;
using System.Windows.Input;

namespace Elnolix.Launcher.ViewModels
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute) : this(execute, null) { }
        /// <summary>
        /// The parameterless action is wrapped so the command parameter is dropped; a null
        /// canExecute leaves the command always enabled.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute) { _execute = p => execute(); _canExecute = canExecute; }
        /// <summary>
        /// This constructor sets no predicate, so CanExecute always returns true for commands that
        /// take the parameter.
        /// </summary>
        public RelayCommand(Action<object> execute) { _execute = execute; }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// The parameter never reaches the predicate, which takes no arguments.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();
        public void Execute(object parameter) => _execute(parameter);
    }
}
