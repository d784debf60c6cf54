namespace ViewerApp
{
    /// <summary>
    /// Members take implicit values 0 to 4 in declaration order.
    /// </summary>
    public enum ConfigType
    {
        Connect,
        Options,
        KeyboardShortcuts,
        Debug,
        Application
    }
}
