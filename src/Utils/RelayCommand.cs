using System;
using System.Windows.Input;


namespace GaldaBex.Utils
{
    /// <summary>
    /// Non-generic form for parameterless delegates. The command parameter is ignored, and the
    /// one-argument constructor always reports executable.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute, Func<bool> canExecute) : base((_) => execute(), (_) => canExecute()) { }
        public RelayCommand(Action execute) : base((_) => execute(), (_) => true) { }
    }

    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other
    /// objects by invoking delegates. The default return value for the CanExecute
    /// method is 'true'.
    /// </summary>
    public class RelayCommand<TArg> : ICommand where TArg : class
    {
        readonly Action<TArg> execute = null;
        readonly Predicate<TArg> canExecute = null;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// 
        public RelayCommand(Action<TArg> execute) : this(execute, null) { }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <param name="canExecute">The execution status logic.</param>
        public RelayCommand(Action<TArg> execute, Predicate<TArg> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            this.execute = execute;
            this.canExecute = canExecute;
        }
        
        public event EventHandler CanExecuteChanged;

        // https://social.msdn.microsoft.com/Forums/vstudio/en-US/14d7be1e-9592-427d-8708-397b4b99c167/why-canexecute-in-relaycommand-is-taking-object-instead-of-typesafe-parameter?forum=wpf
        public bool CanExecute(object boxedParam)
        {
            // The parameter is cast with 'as', so one of a different type reaches the delegates as
            // null instead of throwing. A null canExecute means always executable.
            return canExecute == null ? true : canExecute(boxedParam as TArg);
        }
        public void Execute(object boxedParam)
        {
            execute(boxedParam as TArg);
        }

        public void RaiseCanExecuteChanged()
        {
            // This is the only place CanExecuteChanged is raised. Callers must call it whenever
            // the state read by canExecute changes, or bound controls keep a stale enabled state.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
