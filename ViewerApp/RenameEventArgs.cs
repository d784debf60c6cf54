using System;
using DcvWpf;

namespace ViewerApp
{
    /// <summary>
    /// Carries the storage item being renamed and its requested new name.
    /// </summary>
    public class RenameEventArgs : EventArgs
    {
        public readonly IStorageObject item;
        public readonly string newName;

        public RenameEventArgs(IStorageObject item, string newName)
        {
            this.item = item;
            this.newName = newName;
        }
    }
}
