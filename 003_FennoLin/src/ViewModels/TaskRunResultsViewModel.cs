/*
 * Shows a task-run result received through navigation and offers a Close command that navigates to
 * TMainViewModel with a null parameter.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Windows.Input;

namespace FennoLin.ViewModels
{
    public class TaskRunResultsViewModel<TaskRunResult, TMainViewModel> : NavigationAwareViewModel<TaskRunResult> where TaskRunResult : class where TMainViewModel : BindableBase
    {
        public TaskRunResult Result { get; private set; }

        public ICommand CloseCommand { get; private set; }

        public TaskRunResultsViewModel()
        {
            CloseCommand = new DelegateCommand(() => this.ShowViewModel<TMainViewModel>(null));
        }

        /// <summary>
        /// This receives the navigation parameter. Result is set here and notified so that bindings
        /// read the new value.
        /// </summary>
        protected override void Init(TaskRunResult result)
        {
            Result = result;
            OnPropertyChanged(() => Result);
        }
    }
}
