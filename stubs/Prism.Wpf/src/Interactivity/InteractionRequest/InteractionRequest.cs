/*
 * Stand-in for the Prism.Wpf package (Prism.Interactivity.InteractionRequest), written from its
 * callers: a view model raises an InteractionRequest with a notification (title and content); the
 * view that listens to Raised shows it and calls the args' Callback when the user is done, which
 * runs the view model's callback. With nobody listening the interaction ends at once and the
 * callback runs straight away. A popup's view model (IInteractionRequestAware) is handed the
 * notification and a FinishInteraction action that closes the popup.
 */
using System;

namespace Prism.Interactivity.InteractionRequest
{
    public interface INotification
    {
        string Title { get; set; }

        object Content { get; set; }
    }

    public class Notification : INotification
    {
        public string Title { get; set; }

        public object Content { get; set; }
    }

    public interface IInteractionRequestAware
    {
        INotification Notification { get; set; }

        Action FinishInteraction { get; set; }
    }

    public class InteractionRequestedEventArgs : EventArgs
    {
        public InteractionRequestedEventArgs(INotification context, Action callback)
        {
            Context = context;
            Callback = callback;
        }

        public INotification Context { get; private set; }

        public Action Callback { get; private set; }
    }

    public interface IInteractionRequest
    {
        event EventHandler<InteractionRequestedEventArgs> Raised;
    }

    public class InteractionRequest<T> : IInteractionRequest where T : INotification
    {
        public event EventHandler<InteractionRequestedEventArgs> Raised;

        public void Raise(T context)
        {
            Raise(context, c => { });
        }

        public void Raise(T context, Action<T> callback)
        {
            Action done = () => callback?.Invoke(context);
            var handler = Raised;
            if (handler == null)
                done();
            else
                handler(this, new InteractionRequestedEventArgs(context, done));
        }
    }
}
