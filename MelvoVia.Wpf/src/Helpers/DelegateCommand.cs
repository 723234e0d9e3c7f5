using System;
using System.Windows.Input;

namespace MelvoVia.Wpf.Helpers {

    /// <summary>
    /// A command made of two delegates; a null canExecute means the command can always run.
    /// </summary>
    public class DelegateCommand : ICommand {

        private readonly Func<object, bool> canExecute;
        private readonly Action<object> execute;

        public DelegateCommand(Func<object, bool> canExecute, Action<object> execute) {
            this.canExecute = canExecute;
            this.execute = execute;
        }

        /// <summary>
        /// WPF asks again whenever its input state changes.
        /// </summary>
        public event EventHandler CanExecuteChanged {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter) {
            execute(parameter);
        }
    }
}
