/*
 * Base class giving INotifyPropertyChanged support plus a dirty flag; subclasses call
 * OnPropertyChanged from their setters.
 */
using System;
using System.ComponentModel;

namespace SelveFen.Utilities
{
    public abstract class Notifier : INotifyPropertyChanged
    {
        private bool _isDirty = false;
        public bool IsDirty
        {
            get
            {
                return _isDirty;
            }
            set
            {
                // Raises PropertyChanged only on a real change, so assigning the same value twice
                // notifies once.
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
