/*
 * Holds a Windows user name and a SecureString password for binding. Each setter raises
 * PropertyChanged, even when the new value equals the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;

namespace AppStream.Components.Model
{
    public class WindowsLoginCredentials : INotifyPropertyChanged
    {
        private string _userName;
        public string UserName 
        {
            get { return _userName; }
            set 
            { 
                _userName = value;
                NotifyPropertyChanged();
            }
        }

        private SecureString _password;
        public SecureString Password 
        { 
            get { return _password; }
            set 
            { 
                _password = value;
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the UserName setter raises
        /// "UserName".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
