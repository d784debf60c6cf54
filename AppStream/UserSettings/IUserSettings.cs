
/*
 * Boolean feature checks for uploads, downloads, printing, clipboard copies in each direction, and
 * timezone redirection.
 */
namespace AppStream.UserSettings
{
    public interface IUserSettings
    {
        bool IsFileUploadAllowed();
        bool IsFileDownloadAllowed();
        bool IsPrintingAllowed();
        bool IsClipboardCopyFromLocalAllowed();
        bool IsClipbpardCopyToLocalAllowed();
        bool IsTimezoneRedirectionEnabled();
    }
}
