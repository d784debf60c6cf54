/*
 * View model carrying a remaining-time TimeSpan, with change notifications for the timer dialogs.
 * Updating MinutesLeft later refreshes any bound display.
 */
using System;
using System.ComponentModel;

namespace AppStream.Components.TimerDialogs
{
    public class TimerDialogViewModel : INotifyPropertyChanged
    {
        private TimeSpan _minutesLeft;
        public TimeSpan MinutesLeft
        {
            get => _minutesLeft;
            set
            {
                _minutesLeft = value;
                OnPropertyChanged("MinutesLeft");
            }
        }

        public TimerDialogViewModel(TimeSpan minutesLeft)
        {
            // Assigning through the property raises PropertyChanged, but no handler can be
            // attached yet inside the constructor.
            this.MinutesLeft = minutesLeft;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
