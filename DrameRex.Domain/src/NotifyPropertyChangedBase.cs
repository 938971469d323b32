using System;
using System.ComponentModel;

namespace DrameRex.Domain
{
    /// <summary>
    /// Base for view models and bindable entities: raises PropertyChanged and runs actions through
    /// the UI dispatcher when one was given.
    /// </summary>
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// The UI dispatcher, or null when the object is not bound to a UI thread.
        /// </summary>
        protected IDispatcher dispatcher;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an object without a dispatcher; UIAction runs actions at once.
        /// </summary>
        protected NotifyPropertyChangedBase()
        {
        }

        /// <summary>
        /// Creates an object whose UIAction runs through the given dispatcher.
        /// </summary>
        protected NotifyPropertyChangedBase(IDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        #endregion

        #region Events

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Raises PropertyChanged for the named property.
        /// </summary>
        protected void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged for the named property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            FirePropertyChanged(propertyName);
        }

        /// <summary>
        /// Runs the action on the UI thread through the dispatcher, or at once without one.
        /// </summary>
        protected void UIAction(Action action)
        {
            if (dispatcher != null)
            {
                dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

        #endregion
    }
}
