namespace ViewerApp
{
    /// <summary>
    /// An unset field defaults to FullScreen, the zero member, not Windowed.
    /// </summary>
    public enum FullScreenState
    {
        FullScreen,
        FullScreen_SelectedMonitors,
        FullScreen_AllMonitors,
        Windowed
    }
}
