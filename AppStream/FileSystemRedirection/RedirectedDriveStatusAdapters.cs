/*
 * Lists the four sharing states a redirected drive can show; with no explicit values, Sharing is 0
 * and Unshare is 3.
 */
using DcvWpf;

namespace AppStream.FileSystemRedirection
{
    public enum RedirectedDriveDisplayStatus
    {
        Sharing,
        Share,
        Unsharing,
        Unshare
    }
}
