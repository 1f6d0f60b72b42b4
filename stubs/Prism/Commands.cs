// Stand-in for Prism.Commands (Prism.Core), which NuGet does not serve here.
// Only what the project calls: DelegateCommand, DelegateCommand<T>, RaiseCanExecuteChanged.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Invokes the handlers on the calling thread, unlike Prism, which posts them to the
        /// synchronization context captured at construction.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        private protected abstract void Run(object parameter);

        private protected abstract bool CanRun(object parameter);

        void ICommand.Execute(object parameter)
        {
            Run(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanRun(parameter);
        }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, null)
        {
        }

        /// <summary>
        /// A null canExecuteMethod means always executable here; Prism throws ArgumentNullException
        /// instead.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            execute = executeMethod;
            canExecute = canExecuteMethod;
        }

        public void Execute()
        {
            execute();
        }

        private protected override void Run(object parameter)
        {
            execute();
        }

        private protected override bool CanRun(object parameter)
        {
            return canExecute == null || canExecute();
        }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, null)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            execute = executeMethod;
            canExecute = canExecuteMethod;
        }

        private protected override void Run(object parameter)
        {
            execute((T)parameter);
        }

        private protected override bool CanRun(object parameter)
        {
            return canExecute == null || canExecute((T)parameter);
        }
    }
}
