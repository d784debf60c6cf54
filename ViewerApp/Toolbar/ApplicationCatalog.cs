/*
 * Holds the data for one catalog entry that a button can launch, and raises PropertyChanged from
 * every property setter so bindings refresh when a value is replaced. Setters raise the event even
 * when the new value equals the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ViewerApp.Toolbar
{
    public class ApplicationCatalog : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        private string _appName;
        private string _appId;
        private string _launchPath;
        private string _displayName;
        private string _iconUrl;
        private bool _isDynamic;
        private string _appSourceArn;
        
        public string AppName
        { 
            get => _appName;
            set
            {
                // Each setter stores the value before notifying, so a handler that reads the
                // property back sees the new value.
                _appName = value;
                // The name is passed as a literal and must match the property name exactly, or
                // bindings listening for this property will not update.
                NotifyPropertyChanged("AppName");
            }
        }
        
        public string AppId
        { 
            get => _appId;
            set
            {
                _appId = value;
                NotifyPropertyChanged("AppId");
            }
        }
        
        public string LaunchPath
        {
            get => _launchPath;
            set
            {
                _launchPath = value;
                NotifyPropertyChanged("LaunchPath");
            }
        }
        
        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                NotifyPropertyChanged("DisplayName");
            }
        }
        
        public string IconUrl
        {
            get => _iconUrl;
            set
            {
                _iconUrl = value;
                NotifyPropertyChanged("IconUrl");
            }
        }
        
        public bool IsDynamic
        {
            get => _isDynamic;
            set
            {
                _isDynamic = value;
                NotifyPropertyChanged("IsDynamic");
            }
        }

        public string AppSourceArn
        {
            get => _appSourceArn;
            set
            {
                _appSourceArn = value;
                NotifyPropertyChanged("AppSourceArn");
            }
        }

        /// <summary>
        /// With no subscribers PropertyChanged is null and the ?. makes the call a no-op; the event
        /// is raised on whatever thread set the property.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
