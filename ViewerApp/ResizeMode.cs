namespace ViewerApp
{
    /// <summary>
    /// Adaptive is the zero member, so it is the default value.
    /// </summary>
    public enum ResizeMode
    {
        Adaptive,
        NonAdaptive
    };
}
