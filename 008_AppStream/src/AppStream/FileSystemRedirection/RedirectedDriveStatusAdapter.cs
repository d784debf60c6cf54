using DcvWpf;

namespace AppStream.FileSystemRedirection
{
    /// <summary>
    /// The text of a drive's share button: the action it offers, or the operation in progress.
    /// </summary>
    public static class RedirectedDriveStatusAdapter
    {
        public static RedirectedDriveDisplayStatus ToDisplayStatus(this RedirectedDriveStatus status)
        {
            switch (status)
            {
                case RedirectedDriveStatus.Sharing:
                    return RedirectedDriveDisplayStatus.Sharing;
                case RedirectedDriveStatus.Shared:
                    return RedirectedDriveDisplayStatus.Unshare;
                case RedirectedDriveStatus.Unsharing:
                    return RedirectedDriveDisplayStatus.Unsharing;
                default:
                    return RedirectedDriveDisplayStatus.Share;
            }
        }
    }
}
