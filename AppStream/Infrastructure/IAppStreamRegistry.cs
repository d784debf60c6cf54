/*
 * Opens registry keys under the current-user and local-machine hives, returning each one as an
 * IAppStreamRegistryKey wrapper.
 */
using Microsoft.Win32;

namespace AppStream.Infrastructure
{
    internal interface IAppStreamRegistry
    {
        /// <summary>
        /// Only the current-user path takes a writable flag; local-machine keys are opened by path
        /// alone.
        /// </summary>
        IAppStreamRegistryKey OpenCurrentUserSubKey(string path, bool writable);
        IAppStreamRegistryKey OpenLocalMachineSubKey(string path);
        IAppStreamRegistryKey OpenCurrentUserBaseKey();
    }
}
