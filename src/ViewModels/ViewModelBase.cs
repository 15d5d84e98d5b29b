/*
 * Base view model that provides change notification, a debug-only property-name check and a
 * Dispose hook for derived classes.
 */
using System;
using System.ComponentModel;
using GCHawkFirmwareUpgrader.Properties;
using System.Runtime.CompilerServices;

namespace GCHawkFirmwareUpgrader.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        protected ViewModelBase()
        {
        }

        public virtual string DisplayName { get; protected set; }

        /// <summary>
        /// The Conditional attribute removes calls to this method from non-DEBUG builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;

                // An unknown name throws only when ThrowOnInvalidPropertyName is true. It defaults
                // to false and has a private setter, so only a derived override can turn it on.
                if (this.ThrowOnInvalidPropertyName)
                {
                    throw new Exception(msg);
                }
            }
        }

        protected virtual bool ThrowOnInvalidPropertyName { get; private set; }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first keeps the null check and the call on the same handler
            // list, even if a subscriber leaves in between.
            var handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        #endregion // INotifyPropertyChanged Members

        #region IDisposable
        /// <summary>
        /// Dispose only forwards to OnDispose. There is no finalizer, so cleanup runs only when
        /// Dispose is called.
        /// </summary>
        public void Dispose()
        {
            this.OnDispose();
        }

        protected virtual void OnDispose(){}
        #endregion // IDisposable
    }
}
