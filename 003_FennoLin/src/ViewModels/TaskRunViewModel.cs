/*
 * Runs one cancellable asynchronous operation built by a caller-supplied factory and reports the
 * outcome through an optional callback. Start creates a CancellationTokenSource that ExecuteCancel
 * can trigger while the task runs. IsCancelling is raised when cancellation is requested and
 * cleared once the task ends, before the callback runs.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FennoLin.ViewModels
{
    public class TaskRunViewModel<TTaskResult> : BindableBase
    {
        readonly Func<CancellationToken, Task<TTaskResult>> _taskFactory;
        /// <summary>
        /// This is non-null only between Start and the task's completion. ExecuteCancel treats null
        /// as meaning that nothing is running.
        /// </summary>
        CancellationTokenSource _tcsTask;

        readonly Action<TTaskResult, bool> _onTaskCompleted;

        public bool IsIndeterminate { get; private set; }
        public bool IsCancelling { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public TaskRunViewModel(Func<CancellationToken, Task<TTaskResult>> taskFactory, Action<TTaskResult, bool> onTaskCompleted = null)
        {
            _taskFactory = taskFactory;
            _onTaskCompleted = onTaskCompleted;

            CancelCommand = new DelegateCommand(ExecuteCancel);
        }

        public async void Start()
        {
            _tcsTask = new CancellationTokenSource();
            TTaskResult result = default(TTaskResult);
            bool cancelled = false;
            try
            {
                result = await _taskFactory(_tcsTask.Token);
            }
            catch (Exception)
            {
                // Any exception, not only cancellation, is reported to the callback as cancelled,
                // with the result left at its default.
                cancelled = true;
            }
            finally
            {
                // The source is cleared in finally, so a cancel requested after completion returns
                // without doing anything.
                _tcsTask = null;
            }
            if (IsCancelling)
            {
                IsCancelling = false;
                OnPropertyChanged(() => IsCancelling);
            }
            if (_onTaskCompleted != null)
                _onTaskCompleted(result, cancelled);
        }

        public void ExecuteCancel()
        {
            if (_tcsTask == null)
                return;

            IsCancelling = true;
            OnPropertyChanged(() => IsCancelling);

            _tcsTask.Cancel();
        }
    }
}
