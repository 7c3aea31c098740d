/*
 * Adapts a delegate to ICommand. Each constructor stores exactly one action: parameterless,
 * parameter-taking or task-returning. It also stores an optional availability check. Execute
 * forwards to whichever action was stored, and CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MediaInfoViewer.ViewModels
{
    /// <summary>无状态指令；需要刷新可用状态时调用 <see cref="RaiseCanExecuteChanged"/>。</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Action<object> _executeWithParam;
        private readonly Func<Task> _executeAsync;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            if (execute == null) throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        public RelayCommand(Action<object> executeWithParam, Func<bool> canExecute = null)
        {
            if (executeWithParam == null) throw new ArgumentNullException("executeWithParam");
            _executeWithParam = executeWithParam;
            _canExecute = canExecute;
        }

        public RelayCommand(Func<Task> executeAsync, Func<bool> canExecute = null)
        {
            if (executeAsync == null) throw new ArgumentNullException("executeAsync");
            _executeAsync = executeAsync;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // Without a check the command is always available, and the parameter is ignored.
            return _canExecute == null || _canExecute();
        }

        // 按优先级转发：异步委托 > 带参委托 > 无参委托。
        public async void Execute(object parameter)
        {
            if (_executeAsync != null)
            {
                // Execute is async void, so its caller is not blocked while the task runs and
                // cannot observe when it completes.
                await _executeAsync();
                return;
            }

            if (_executeWithParam != null)
            {
                _executeWithParam(parameter);
                return;
            }

            // This line is reached only for the parameterless constructor, the one constructor
            // that sets _execute.
            _execute();
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>手动派发 CanExecuteChanged。</summary>
        public void RaiseCanExecuteChanged()
        {
            // Copying the handler to a local keeps the null check and the call on the same
            // delegate, even if a subscriber leaves in between.
            var handler = CanExecuteChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
