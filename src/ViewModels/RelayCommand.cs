/*
 * ICommand that hands execution and the enable check to supplied delegates. It publishes enable
 * changes both through its own event and through WPF's CommandManager requery.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace GCHawkFirmwareUpgrader.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;


        public RelayCommand(Action<object> execute) : this(execute, null)
        { }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // execute is required; a null canExecute means the command is always enabled.
            if (execute == null)
            { throw new ArgumentNullException("execute"); }

            _execute = execute;
            _canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        protected event EventHandler canExecuteChanged;
        public event EventHandler CanExecuteChanged
        {
            // Each handler joins both the local event and CommandManager.RequerySuggested, so it
            // runs on explicit raises and on WPF's global requery passes alike.
            add { canExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Dispatcher.Invoke lets worker threads call this. It blocks until the UI thread has run
        /// the handlers and the invalidation and needs Application.Current.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // A subscribed handler thus runs once directly here and again when WPF acts on the
            // invalidation.
            Application.Current.Dispatcher.Invoke(new Action(() => { canExecuteChanged?.Invoke(this, EventArgs.Empty); CommandManager.InvalidateRequerySuggested(); }));
        }
    }
}
