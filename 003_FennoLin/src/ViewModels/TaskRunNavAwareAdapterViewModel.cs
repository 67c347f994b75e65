/*
 * Lets a navigation-aware view model mirror a TaskRunViewModel that it hosts. SetTaskRun copies
 * the task's CancelCommand and IsCancelling, notifies both, and then keeps IsCancelling in sync
 * through the task's PropertyChanged. The one-parameter class fixes the navigation parameter to
 * object.
 */
using Prism.Commands;
using System.Windows.Input;

namespace FennoLin.ViewModels
{
    public abstract class TaskRunNavAwareAdapterViewModel<TTaskResult> : TaskRunNavAwareAdapterViewModel<TTaskResult, object>
    {
    }

    public abstract class TaskRunNavAwareAdapterViewModel<TTaskResult, TNavigationParameter> : NavigationAwareViewModel<TNavigationParameter> where TNavigationParameter : class
    {
        protected TaskRunViewModel<TTaskResult> TaskRun { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public bool IsCancelling { get; private set; }

        protected void SetTaskRun(TaskRunViewModel<TTaskResult> _taskViewModel)
        {
            this.TaskRun = _taskViewModel;
            this.CancelCommand = _taskViewModel.CancelCommand;
            this.OnPropertyChanged(() => CancelCommand);
            this.IsCancelling = _taskViewModel.IsCancelling;
            this.OnPropertyChanged(() => IsCancelling);
            // The handler matches the property name as a string, so it depends on TaskRunViewModel
            // raising IsCancelling under exactly that name.
            _taskViewModel.PropertyChanged += (s, e) => {
                if (e.PropertyName == "IsCancelling")
                {
                    this.IsCancelling = _taskViewModel.IsCancelling;
                    this.OnPropertyChanged(() => IsCancelling);
                }
                };
        }
    }
}
