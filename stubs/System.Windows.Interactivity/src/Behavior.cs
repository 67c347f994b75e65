/*
 * Stand-in for the System.Windows.Interactivity package (Behavior and Behavior<T>), written from
 * the behaviours in 003/Behaviors: Attach ties a behaviour to one element and calls OnAttached,
 * where the behaviour hooks the element's events through AssociatedObject; Detach calls
 * OnDetaching first, so the behaviour can unhook them, then lets the element go. A behaviour is a
 * Freezable so bindings on its properties resolve against the element's data context.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace System.Windows.Interactivity
{
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }

        void Attach(DependencyObject dependencyObject);

        void Detach();
    }

    public abstract class Behavior : Animatable, IAttachedObject
    {
        private readonly Type _associatedType;
        private DependencyObject _associatedObject;

        internal Behavior(Type associatedType)
        {
            _associatedType = associatedType;
        }

        protected DependencyObject AssociatedObject
        {
            get { return _associatedObject; }
        }

        DependencyObject IAttachedObject.AssociatedObject
        {
            get { return AssociatedObject; }
        }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == _associatedObject)
                return;
            if (_associatedObject != null)
                throw new InvalidOperationException("A behavior can be attached to one element only.");
            if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException("This behavior attaches to " + _associatedType.Name + " only.");

            _associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            _associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior()
            : base(typeof(T))
        {
        }

        protected new T AssociatedObject
        {
            get { return (T)base.AssociatedObject; }
        }
    }
}
