namespace AppStream.Usb
{
    /// <summary>
    /// Abstraction over the driver install / remove flow.
    /// </summary>
    internal interface IUsbDriverSetup
    {
        /// <summary>
        /// One call covers both a first install and an update of the driver.
        /// </summary>
        void InstallOrUpdate();
        void Uninstall();
    }
}
