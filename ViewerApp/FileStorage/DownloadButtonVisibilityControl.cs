using System.ComponentModel;

namespace ViewerApp.FileStorage;

/// <summary>
/// Both setters raise PropertyChanged on every assignment, even when the value is unchanged; with
/// no subscribers, the null-conditional invoke does nothing.
/// </summary>
public class DownloadButtonVisibilityControl : INotifyPropertyChanged
{
    private bool _isFile;
    private bool _isDownloadAllowed;

    public bool IsFile
    {
        get => _isFile;
        set
        {
            _isFile = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFile)));
        }
    }

    public bool IsDownloadAllowed
    {
        get => _isDownloadAllowed;
        set
        {
            _isDownloadAllowed = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDownloadAllowed)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
