/*
 * Stand-in for the Prism.Core package (Prism.Commands.DelegateCommandBase), written from its
 * callers: a command whose CanExecuteChanged is raised on demand (RaiseCanExecuteChanged) or when
 * a property it observes changes. The event is raised on the synchronization context the command
 * was made on, so bound buttons are updated on the UI thread even when a worker raises it.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext _synchronizationContext;

        protected DelegateCommandBase()
        {
            _synchronizationContext = SynchronizationContext.Current;
        }

        public event EventHandler CanExecuteChanged;

        protected virtual void OnCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null)
                return;

            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
                _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        public void RaiseCanExecuteChanged()
        {
            OnCanExecuteChanged();
        }

        void ICommand.Execute(object parameter)
        {
            Execute(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute(parameter);
        }

        protected abstract void Execute(object parameter);

        protected abstract bool CanExecute(object parameter);

        /// <summary>
        /// Raises CanExecuteChanged whenever the owner of the property in the expression
        /// (`() => SelectedItem` observes this.SelectedItem) reports that property changed.
        /// </summary>
        protected internal void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            var member = propertyExpression.Body as MemberExpression;
            if (member == null)
                throw new ArgumentException("The expression is not a property access.", nameof(propertyExpression));

            var owner = member.Expression == null
                ? null
                : Expression.Lambda(member.Expression).Compile().DynamicInvoke() as INotifyPropertyChanged;
            if (owner == null)
                throw new ArgumentException("The property's owner does not implement INotifyPropertyChanged.", nameof(propertyExpression));

            string propertyName = member.Member.Name;
            owner.PropertyChanged += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName)
                    RaiseCanExecuteChanged();
            };
        }
    }
}
