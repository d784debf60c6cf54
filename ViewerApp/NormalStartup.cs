using System.Runtime.CompilerServices;

namespace ViewerApp
{
    /// <summary>
    /// Runs the normal WPF <see cref="App"/> startup. It is kept out of line
    /// (<see cref="MethodImplOptions.NoInlining"/>) so it is not inlined into
    /// the entry point.
    /// </summary>
    internal static class NormalStartup
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Run()
        {
            var app = new App();
            // Loads App.xaml resources and startup settings; this must happen before Run reads
            // them.
            app.InitializeComponent();
            // Blocks until the application shuts down, then returns its exit code.
            return app.Run();
        }
    }
}
