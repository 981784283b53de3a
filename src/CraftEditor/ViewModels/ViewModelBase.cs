/*
 * Supplies property-change notification for view models and two ICommand implementations, one
 * synchronous and one awaiting a Task. Both commands forward CanExecuteChanged to WPF's
 * CommandManager.RequerySuggested, so bound controls re-ask CanExecute whenever WPF suggests a
 * requery. The async command reports itself unavailable while a run is pending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace codelanguage
{
    /// <summary>
    /// Base class for view models with property change notification
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Event raised when a property changes
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raise the property changed event
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Set a field value and raise property changed
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Returns false without raising the event when the default comparer finds the values
            // equal; assigning 5 to a field holding 5 changes nothing, so callers can use the
            // result to run dependent updates only on a real change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>
    /// A command that can be executed
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public event EventHandler? CanExecuteChanged
        {
            // Subscribing here hooks the handler to the global requery event, so no per-command
            // raise method is needed.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            // With no predicate supplied the command is always executable.
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object? parameter)
        {
            _execute(parameter);
        }
    }

    /// <summary>
    /// An async command that can be executed
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Predicate<object?>? _canExecute;
        private bool _isExecuting;

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter)
        {
            // While a run is awaited, bound controls see the command as disabled, which blocks a
            // second overlapping run through the UI.
            if (_isExecuting) return false;
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public async void Execute(object? parameter)
        {
            // If _execute throws, the finally block still clears the flag before the exception
            // leaves this async void method.
            _isExecuting = true;
            try
            {
                await _execute(parameter);
            }
            finally
            {
                _isExecuting = false;
                // Forces CanExecute to be re-queried so controls re-enable once the run ends.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
