namespace AppStream.Model
{
    /// <summary>
    /// Contains all the actions for which user setting can configure ENABLED/DISABLED permissions.
    /// </summary>
    public class UserSettingAction
    {
        // Permits or restricts clipboard redirection from client to host VM.
        public const string ClipboardCopyFromLocalDevice = "CLIPBOARD_COPY_FROM_LOCAL_DEVICE";

        // Permits or restricts clipboard redirection from host VM to client.
        public const string ClipboardCopyToLocalDevice = "CLIPBOARD_COPY_TO_LOCAL_DEVICE";

        // Permits or restricts upload of files from client to host VM.
        public const string FileUpload = "FILE_UPLOAD";

        // Permits or restricts download of files from host to client VM.
        public const string FileDownload = "FILE_DOWNLOAD";

        // Permits or restricts printing of documents from client to local printer via host VM.
        public const string PrintingToLocalDevice = "PRINTING_TO_LOCAL_DEVICE";

        // Permits or restricts the sync/inherit of client VM timezone to host VM.
        public const string TimezoneRedirection = "AUTO_TIME_ZONE_REDIRECTION";
    }
}
