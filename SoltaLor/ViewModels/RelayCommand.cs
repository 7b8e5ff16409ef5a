/*
 * Wraps a delegate as an ICommand with an optional predicate. With no predicate the command can
 * always execute. CanExecuteChanged fires only when RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace SoltaLor.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool>? _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            // A null parameter reaches the delegates unchanged, because the null-forgiving
            // operator only silences the nullable warning.
            return _canExecute == null || _canExecute(parameter!);
        }

        public void Execute(object? parameter)
        {
            _execute(parameter!);
        }

        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
